/*
 * Declares the handler signatures and the argument classes for the amplifier driver's events. Each
 * argument class takes its values in its constructor and exposes them read-only, so a handler sees
 * exactly what the driver passed when it raised the event.
 */
using System;

namespace Janus.Crestron.Blaze.PowerZone
{
    public delegate void ConnectionStatusHandler(object sender, ConnectionStatusEventArgs args);
    public delegate void IntegerHandler(object sender, IntegerEventArgs args);
    public delegate void StringHandler(object sender, StringEventArgs args);
    public delegate void OutputHandler(object sender, OutputEventArgs args);
    public delegate void MixInputHandler(object sender, MixInputEventArgs args);
    public delegate void InputHandler(object sender, InputEventArgs args);

    public class ConnectionStatusEventArgs : EventArgs
    {
        public BlazeWrapper.eConnectionStatus State { get; private set; }

        public ConnectionStatusEventArgs(BlazeWrapper.eConnectionStatus state)
        {
            State = state;
        }
    }

    public class IntegerEventArgs : EventArgs
    {
        public ushort Value { get; private set; }

        public IntegerEventArgs(ushort value)
        {
            Value = value;
        }
    }

    public class StringEventArgs : EventArgs
    {
        public string Value { get; private set; }

        public StringEventArgs(string value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// Value holds whatever the raising event names: a native, analog or percent level, a source
    /// input number, or a raw register number such as the mute flag or the ducking mode.
    /// </summary>
    public class OutputEventArgs : EventArgs
    {
        public ushort Output { get; private set; }
        public ushort Value { get; private set; }

        public OutputEventArgs(ushort output, ushort value)
        {
            Output = output;
            Value = value;
        }
    }

    /// <summary>
    /// Mix and Input together pick one mix input; Value is its level on the scale that the raising
    /// event names.
    /// </summary>
    public class MixInputEventArgs : EventArgs
    {
        public ushort Mix { get; private set; }
        public ushort Input { get; private set; }
        public ushort Value { get; private set; }

        public MixInputEventArgs(ushort mix, ushort input, ushort value)
        {
            Mix = mix;
            Input = input;
            Value = value;
        }
    }

    public class InputEventArgs : EventArgs
    {
        public ushort Input { get; private set; }
        public ushort Value { get; private set; }

        public InputEventArgs(ushort input, ushort value)
        {
            Input = input;
            Value = value;
        }
    }
}
