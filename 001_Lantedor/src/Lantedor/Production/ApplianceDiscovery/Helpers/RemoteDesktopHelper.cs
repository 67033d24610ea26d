/*
 * Builds a Remote Desktop connection (.rdp) file for one server. Rdc first validates the
 * arguments, then picks a file name from serverName or server and recreates the file in the target
 * directory. It writes a fixed set of settings plus the given screen size, address, user name and
 * drive option. The password is not written as typed: Rdc passes it through Encrypt, which hands
 * its UTF-16 bytes to DPAPI.Encrypt with the user key and returns the result as uppercase
 * hexadecimal. The new file's path comes back through the out parameter.
 */
using System;
using System.IO;
using System.Text;

namespace Lantedor.Production.ApplianceDiscovery.Helpers
{
    public class RemoteDesktopHelper
    {
        /// <summary>
        /// A null plainText or entropy becomes an empty string before encoding, so DPAPI.Encrypt
        /// receives non-null byte arrays either way.
        /// </summary>
        public static string Encrypt(DPAPI.KeyType keyType, string plainText, string entropy, string description)
        {
            if (plainText == null)
                plainText = string.Empty;

            if (entropy == null)
                entropy = string.Empty;

            // Encoding.Unicode is UTF-16 little-endian, so each character gives two bytes; "ab"
            // becomes 61 00 62 00.
            byte[] encryptedText = DPAPI.Encrypt(keyType, Encoding.Unicode.GetBytes(plainText),
                Encoding.Unicode.GetBytes(entropy), description);


            var encryptedString = new StringBuilder();

            // Each byte becomes exactly two uppercase hex digits: 10 gives "a", which is padded to
            // "0a" and then made "0A"; 255 gives "FF". The result is twice as long as the byte
            // array.
            for (int i = 0; i <= encryptedText.Length - 1; i += 1)
                encryptedString.Append(Convert.ToString(encryptedText[i], 16).PadLeft(2, '0').ToUpper());

            return encryptedString.ToString();
        }

        public static void Rdc(string targetDirectory, string server, string serverName, string username, string password, out string filepath, int desktopHeight, int desktopWidth, bool redirectDrives)
        {
            // All checks run before any file system work, so rejected arguments leave the target
            // directory untouched.
            if (string.IsNullOrEmpty(server))
                throw new ArgumentNullException("server", "Hostname cannot be null or empty!");

            if (string.IsNullOrEmpty(username))
                throw new ArgumentNullException("username", "Username cannot be null or empty!");

            if (string.IsNullOrEmpty(password))
                throw new ArgumentNullException("password", "Password cannot be null or empty!");

            // The smallest accepted size is 800 by 600; values of exactly 800 and 600 pass.
            if (desktopWidth < 800)
                throw new ArgumentOutOfRangeException("desktopWidth", "Desktop Width must be wider than 800 px");

            if (desktopHeight < 600)
                throw new ArgumentOutOfRangeException("desktopHeight", "Desktop Height must be wider than 600 px");

            // Only a null serverName falls back to server; an empty serverName produces
            // "RDC_.rdp".
            string filename = $"RDC_{serverName ?? server}.rdp";

            // CreateDirectory also creates any missing parent directories.
            if (!Directory.Exists(targetDirectory))
                Directory.CreateDirectory(targetDirectory);

            filepath = Path.Combine(targetDirectory, filename);

            // A previous file with the same name is replaced on each call.
            if (File.Exists(filepath))
                File.Delete(filepath);

            if (!File.Exists(filepath))
            {
                using (FileStream fs = File.Create(filepath))
                {
                    // Disposing the writer flushes the lines and closes the underlying stream;
                    // without an explicit encoding it writes UTF-8.
                    using (StreamWriter sw = new System.IO.StreamWriter(fs))
                    {
                        sw.WriteLine("screen mode id:i:1");
                        sw.WriteLine("use multimon:i:0");
                        sw.WriteLine("desktopwidth:i:" + desktopWidth);
                        sw.WriteLine("desktopheight:i:" + desktopHeight);
                        sw.WriteLine("session bpp:i:32");
                        sw.WriteLine("winposstr:s:0,1,24,464,1064,1270");
                        sw.WriteLine("compression:i:1");
                        sw.WriteLine("keyboardhook:i:2");
                        sw.WriteLine("audiocapturemode:i:0");
                        sw.WriteLine("videoplaybackmode:i:1");
                        sw.WriteLine("connection type:i:2");
                        sw.WriteLine("displayconnectionbar:i:1");
                        sw.WriteLine("disable wallpaper:i:0");
                        sw.WriteLine("disable full window drag:i:1");
                        sw.WriteLine("allow desktop composition:i:0");
                        sw.WriteLine("disable menu anims:i:1");
                        sw.WriteLine("disable themes:i:0");
                        sw.WriteLine("disable cursor setting:i:0");
                        sw.WriteLine("bitmapcachepersistenable:i:1");
                        sw.WriteLine("audiomode:i:0");
                        // server and username are written verbatim after their prefixes.
                        sw.WriteLine("full address:s:" + server);
                        sw.WriteLine("username:s:" + username);
                        // Encrypt is called with the user key, null entropy (treated as empty) and
                        // the description "psw", so this field holds hex text instead of the plain
                        // password.
                        sw.WriteLine("password 51:b:" + Encrypt(DPAPI.KeyType.UserKey, password, null, "psw"));
                        sw.WriteLine("redirectprinters:i:0");
                        sw.WriteLine("redirectcomports:i:0");
                        sw.WriteLine("redirectsmartcards:i:0");
                        sw.WriteLine("redirectclipboard:i:1");
                        sw.WriteLine("redirectposdevices:i:0");
                        sw.WriteLine("redirectdirectx:i:1");
                        sw.WriteLine("autoreconnection enabled:i:1");
                        sw.WriteLine("authentication level:i:2");
                        sw.WriteLine("prompt for credentials:i:0");
                        sw.WriteLine("negotiate security layer:i:1");
                        sw.WriteLine("remoteapplicationmode:i:0");
                        sw.WriteLine("alternate shell:s:");
                        sw.WriteLine("shell working directory:s:");
                        sw.WriteLine("gatewayhostname:s:");
                        sw.WriteLine("gatewayusagemethod:i:4");
                        sw.WriteLine("gatewaycredentialssource:i:4");
                        sw.WriteLine("gatewayprofileusagemethod:i:0");
                        sw.WriteLine("promptcredentialonce:i:1");
                        sw.WriteLine("use redirection server name:i:0");
                        // An asterisk is written when redirectDrives is true; otherwise the value
                        // is left empty.
                        sw.WriteLine("drivestoredirect:s:" + (redirectDrives ? "*" : ""));
                    }
                }
            }
        }
    }
}
