// Stand-in for the control system SDK's Crestron.SimplSharp types that the driver uses; the real
// ones come with the control system, which is not here.
using System;

namespace Crestron.SimplSharp
{
    /// <summary>
    /// A string as the control system hands it to a module.
    /// </summary>
    public class SimplSharpString
    {
        private readonly string _value;

        public SimplSharpString(string value)
        {
            _value = value;
        }

        public static implicit operator SimplSharpString(string value)
        {
            return new SimplSharpString(value);
        }

        public override string ToString()
        {
            return _value;
        }
    }

    /// <summary>
    /// An IP address as the control system hands it to a driver.
    /// </summary>
    public class IPAddress
    {
        private readonly System.Net.IPAddress _address;

        private IPAddress(System.Net.IPAddress address)
        {
            _address = address;
        }

        public static IPAddress Parse(string text)
        {
            return new IPAddress(System.Net.IPAddress.Parse(text));
        }

        public override string ToString()
        {
            return _address.ToString();
        }
    }

    /// <summary>
    /// The control system's console; here it is standard output.
    /// </summary>
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }
    }
}
