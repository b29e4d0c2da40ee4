/*
 * Turns a password into a SHA-1 digest. On Windows a platform service resolved through
 * DependencyService produces it; elsewhere it is the 40-character lowercase hex of the hash of the
 * password's UTF-8 bytes.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dorbelia.Utils;
using Xamarin.Forms;

namespace Dorbelia
{

    public static class PasswordUtils
    {
        public static string getEncryptedPassword(string password)
        {
            if (UIUtils.IsWindows)
            {
                return DependencyService.Get<Dorbelia.IoC.IUWPMethods>().GenerateSHA1(password);
            }
            var hash = new SHA1Managed().ComputeHash(Encoding.UTF8.GetBytes(password));
            var s = string.Join("", hash.Select(b => b.ToString("x2")).ToArray());
            return s;
        }
    }
}
