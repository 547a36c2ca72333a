/*
 * Console yes/no prompt that returns true only when the reply is exactly "y".
 */
using log4net;
using System.Net.NetworkInformation;

namespace arxServer
{
    class Util
    {
        public static bool Confirm(string title)
        {
            Console.WriteLine(title);
            Console.Write("y/n ? ");
            return Console.ReadLine() == "y";
        }
    }
}
