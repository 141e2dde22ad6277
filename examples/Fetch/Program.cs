using System;
using SpiderBase;

namespace Fetch
{
    /// <summary>
    /// Fetch.exe URL [BODY]: gets URL, or posts BODY to it, and prints the status and the text.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Fetch.exe URL [BODY]");
                return 2;
            }
            using (Http http = new Http())
            {
                string text = args.Length > 1 ? http.Post(args[0], args[1]) : http.Get(args[0]);
                Console.WriteLine((int)http.StatusCode + " " + http.StatusCode);
                Console.WriteLine(text ?? http.ErrorMsg);
                return text == null ? 1 : 0;
            }
        }
    }
}
