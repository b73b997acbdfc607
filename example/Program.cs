/*
 * Splits the command line into recipients, subject, body and key=value pairs, passes them to
 * Mail.SendMail, then prints either its error text with exit code 1 or the substituted body with
 * exit code 0.
 */
namespace MailTool.Example
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Sends one mail with the settings of App.config.
    /// Usage: MailTool.Example.exe to[,to...] subject body [key=value ...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] pArgs)
        {
            if (pArgs.Length < 3)
            {
                Console.Error.WriteLine("usage: MailTool.Example.exe <to[,to...]> <subject> <body> [key=value ...]");
                return 2;
            }

            //每個 key=value 置換內文的 $key$
            Dictionary<string, string> oVariable = new Dictionary<string, string>();
            for (int i = 3; i < pArgs.Length; i++)
            {
                int oSplit = pArgs[i].IndexOf('=');
                // Only the first '=' splits, so 'a=b=c' maps a to 'b=c'; a repeated key keeps its
                // last value.
                oVariable[pArgs[i].Substring(0, oSplit)] = pArgs[i].Substring(oSplit + 1);
            }

            string oBody = pArgs[2];
            string oResult = Mail.SendMail(pArgs[0].Split(','), pArgs[1], ref oBody, oVariable);
            // SendMail signals success with an empty string, so any other text is treated as the
            // error.
            if (oResult != "")
            {
                Console.Error.WriteLine(oResult);
                return 1;
            }
            Console.WriteLine(oBody);
            return 0;
        }
    }
}
