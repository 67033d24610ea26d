/*
 * Static helpers that store an object on the system clipboard under the format named after
 * typeof(T). They read it back from that same format, returning null when the format is absent or
 * the data is not a T.
 */
using System.Windows;

namespace Lantedor.Production.ApplianceDiscovery.Helpers
{
    public class ClipBoardManager<T> where T : class
    {
        public static void Clear()
        {
            Clipboard.Clear();
        }

        public static void CopyToClipboard(T objectToCopy)
        {
            var customData = new DataObject();
            customData.SetData(typeof(T), objectToCopy);
            // Passing false means the data is not kept on the clipboard after this application
            // exits.
            Clipboard.SetDataObject(customData, false);
        }

        public static T GetFromClipboard()
        {
            T returnedObject = default(T);

            var customData = Clipboard.GetDataObject();

            if (customData != null && customData.GetDataPresent(typeof(T)))
                returnedObject = customData.GetData(typeof(T)) as T;

            return returnedObject;
        }
    }
}
