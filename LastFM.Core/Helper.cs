/*
 * Static helpers: a native millisecond tick count, a lowercase hex MD5 digest of text, and a check
 * whether a thread is still running.
 */
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;

namespace LastFM.Core
{
    class Helper
    {
        [DllImport("coredll.dll")]
        public static extern uint GetTickCount();

        public static string CalculateMD5(string text)
        {
            byte[] bytes = MD5.Create().ComputeHash(Encoding.Default.GetBytes(text));
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                builder.Append(bytes[i].ToString("x2"));
            }
            return builder.ToString();
        }

        public static bool IsThreadRunning(Thread t)
        {
            // Join(1) returns true once the thread has ended within 1 ms, so the negation means it
            // is still running.
            return !t.Join(1);
        }
    }
}
