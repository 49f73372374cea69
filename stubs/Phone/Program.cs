// The phone stand-in's start: the app runs as on a phone, driven by the lines typed here.
using System;

namespace PhoneStandIn
{
    static class Program
    {
        static void Main()
        {
            using (var phone = new Phone())
            {
                phone.Start();
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    phone.Input(line);
                }
            }
        }
    }
}
