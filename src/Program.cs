/*
 * Starts the socket server, prints the date ten days before the database's current date, and keeps
 * the server running until a key is pressed, then stops it.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using VNPTAPI.Utilities;
namespace ServerManager
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            SocketManager.InitSocketServer();
            SocketManager.StartSocketServer();
            DateTime d = DateTime.ParseExact(BOSL.localsetting.DateStrVN(BOSL.localsetting.SQLgetDate()), "d/M/yyyy",
                            System.Globalization.DateTimeFormatInfo.InvariantInfo);
            d = d.AddDays(-10);
            string s = d.ToString("d/M/yyyy");
            Console.WriteLine(BOSL.localsetting.DateParse(ref s) + "- hihi");
            // Blocks the main thread here so the server keeps serving until a key press.
            Console.ReadKey();
            SocketManager.StopSocketServer();
        }
    }
}
