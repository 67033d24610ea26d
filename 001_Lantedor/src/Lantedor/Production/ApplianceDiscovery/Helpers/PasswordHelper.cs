/*
 * Attached properties that mirror a PasswordBox's text into a bindable Password property, since
 * PasswordBox.Password is not a dependency property. Setting Attach to true subscribes
 * PasswordChanged, which copies the box's text into Password. A Password change made through a
 * binding writes back to the box. IsUpdating marks copies that come from the box, so they are not
 * written back.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lantedor.Production.ApplianceDiscovery.Helpers
{
    public static class PasswordHelper
    {
        public static readonly DependencyProperty AttachProperty = DependencyProperty.RegisterAttached("Attach",
            typeof (bool), typeof (PasswordHelper), new PropertyMetadata(false, Attach));

        public static readonly DependencyProperty PasswordProperty = DependencyProperty.RegisterAttached("Password",
            typeof (string), typeof (PasswordHelper),
            new FrameworkPropertyMetadata(string.Empty, OnPasswordPropertyChanged));

        private static readonly DependencyProperty IsUpdatingProperty =
            DependencyProperty.RegisterAttached("IsUpdating", typeof (bool), typeof (PasswordHelper));

        private static void OnPasswordPropertyChanged(
            DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;

            // The handler is detached while the box is written, so the box's PasswordChanged does
            // not copy the same value back. Removing before re-adding also keeps a single
            // subscription. The handler is added back after any change, whether or not Attach was
            // set.
            passwordBox.PasswordChanged -= PasswordChanged;

            // When the change came from the box itself, the box already holds this text, so it is
            // not written again.
            if (!GetIsUpdating(passwordBox))
            {
                passwordBox.Password = (string)e.NewValue;
            }
            passwordBox.PasswordChanged += PasswordChanged;
        }

        public static bool GetAttach(DependencyObject dp)
        {
            return (bool)dp.GetValue(AttachProperty);
        }

        public static string GetPassword(DependencyObject dp)
        {
            return (string) dp.GetValue(PasswordProperty);
        }

        public static void SetAttach(DependencyObject dp, bool value)
        {
            dp.SetValue(AttachProperty, value);
        }

        public static void SetPassword(DependencyObject dp, string value)
        {
            dp.SetValue(PasswordProperty, value);
        }

        private static void Attach(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;

            if (passwordBox == null)
                return;

            if ((bool) e.OldValue)
            {
                passwordBox.PasswordChanged -= PasswordChanged;
            }

            if ((bool) e.NewValue)
            {
                passwordBox.PasswordChanged += PasswordChanged;
            }
        }

        private static bool GetIsUpdating(DependencyObject dp)
        {
            return (bool)dp.GetValue(IsUpdatingProperty);
        }

        private static void PasswordChanged(object sender, RoutedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;
            SetIsUpdating(passwordBox, true);
            SetPassword(passwordBox, passwordBox.Password);
            SetIsUpdating(passwordBox, false);
        }

        private static void SetIsUpdating(DependencyObject dp, bool value)
        {
            dp.SetValue(IsUpdatingProperty, value);
        }
    }
}
