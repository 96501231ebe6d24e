// Stand-in for the device API of SharpDX.DirectInput and SharpDX.XInput, which no registry here
// serves. It holds only the members that the program calls, and answers as a machine with no pads
// or DirectInput: no device is listed, the keyboard buffer stays empty, no XInput pad is
// connected. On Windows the real packages SharpDX.DirectInput and SharpDX.XInput 4.2.0 take its
// place to read real pads.
using System;
using System.Collections.Generic;

namespace SharpDX.DirectInput
{
    public enum DeviceType
    {
        Joystick,
        Gamepad
    }

    public enum DeviceEnumerationFlags
    {
        AllDevices
    }

    public class DirectInput
    {
        public IList<DeviceInstance> GetDevices(DeviceType type, DeviceEnumerationFlags flags)
        {
            return new List<DeviceInstance>();
        }
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; set; }
        public string InstanceName { get; set; }
    }

    public class DeviceProperties
    {
        public int BufferSize { get; set; }
        public string InterfacePath { get; set; } = "";
    }

    public abstract class Device : IDisposable
    {
        public DeviceProperties Properties { get; } = new DeviceProperties();

        public void Dispose()
        {
        }

        /// <summary>
        /// Acquire does nothing in this stub; the SharpDX one claims the device and can throw when
        /// it cannot be acquired.
        /// </summary>
        public void Acquire()
        {
        }

        public void Poll()
        {
        }
    }

    public class Joystick : Device
    {
        /// <summary>
        /// The GUID is ignored here, so construction never fails; SharpDX creates the device for
        /// that GUID and throws when it cannot.
        /// </summary>
        public Joystick(DirectInput directInput, Guid deviceGuid)
        {
        }

        /// <summary>No device is attached, so nothing is pressed and the hat is centred.</summary>
        public JoystickState GetCurrentState()
        {
            return new JoystickState();
        }
    }

    public class JoystickState
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int RotationX { get; set; }
        public int RotationY { get; set; }
        public int RotationZ { get; set; }
        public bool[] Buttons { get; } = new bool[128];
        public int[] PointOfViewControllers { get; } = { -1, -1, -1, -1 };
    }

    public class Keyboard : Device
    {
        public Keyboard(DirectInput directInput)
        {
        }

        public KeyboardUpdate[] GetBufferedData()
        {
            return new KeyboardUpdate[0];
        }
    }

    public struct KeyboardUpdate
    {
        public Key Key { get; set; }
        public int Value { get; set; }
    }

    /// <summary>DirectInput scan codes (DIK_*).</summary>
    public enum Key
    {
        /// <summary>
        /// This enum names fewer scan codes than the SharpDX one, so some codes with no member here
        /// print as bare numbers through ToString, where the library prints a name.
        /// </summary>
        Unknown = 0x00,
        Escape = 0x01,
        D1 = 0x02,
        D2 = 0x03,
        D3 = 0x04,
        D4 = 0x05,
        D5 = 0x06,
        D6 = 0x07,
        D7 = 0x08,
        D8 = 0x09,
        D9 = 0x0A,
        D0 = 0x0B,
        Minus = 0x0C,
        Equals = 0x0D,
        Back = 0x0E,
        Tab = 0x0F,
        Q = 0x10,
        W = 0x11,
        E = 0x12,
        R = 0x13,
        T = 0x14,
        Y = 0x15,
        U = 0x16,
        I = 0x17,
        O = 0x18,
        P = 0x19,
        LeftBracket = 0x1A,
        RightBracket = 0x1B,
        Return = 0x1C,
        LeftControl = 0x1D,
        A = 0x1E,
        S = 0x1F,
        D = 0x20,
        F = 0x21,
        G = 0x22,
        H = 0x23,
        J = 0x24,
        K = 0x25,
        L = 0x26,
        Semicolon = 0x27,
        Apostrophe = 0x28,
        LeftShift = 0x2A,
        Backslash = 0x2B,
        Z = 0x2C,
        X = 0x2D,
        C = 0x2E,
        V = 0x2F,
        B = 0x30,
        N = 0x31,
        M = 0x32,
        Comma = 0x33,
        Period = 0x34,
        Slash = 0x35,
        RightShift = 0x36,
        Multiply = 0x37,
        Space = 0x39,
        Capital = 0x3A,
        F1 = 0x3B,
        F2 = 0x3C,
        F3 = 0x3D,
        F4 = 0x3E,
        F5 = 0x3F,
        F6 = 0x40,
        F7 = 0x41,
        F8 = 0x42,
        F9 = 0x43,
        F10 = 0x44,
        NumberLock = 0x45,
        ScrollLock = 0x46,
        NumberPad7 = 0x47,
        NumberPad8 = 0x48,
        NumberPad9 = 0x49,
        Subtract = 0x4A,
        NumberPad4 = 0x4B,
        NumberPad5 = 0x4C,
        NumberPad6 = 0x4D,
        Add = 0x4E,
        NumberPad1 = 0x4F,
        NumberPad2 = 0x50,
        NumberPad3 = 0x51,
        NumberPad0 = 0x52,
        Decimal = 0x53,
        F11 = 0x57,
        F12 = 0x58,
        Kana = 0x70,
        Convert = 0x79,
        NoConvert = 0x7B,
        Yen = 0x7D,
        Kanji = 0x94,
        NumberPadEnter = 0x9C,
        RightControl = 0x9D,
        Divide = 0xB5,
        Pause = 0xC5,
        Home = 0xC7,
        Up = 0xC8,
        PageUp = 0xC9,
        Left = 0xCB,
        Right = 0xCD,
        End = 0xCF,
        Down = 0xD0,
        PageDown = 0xD1,
        Insert = 0xD2,
        Delete = 0xD3
    }
}

namespace SharpDX.XInput
{
    public enum UserIndex
    {
        One,
        Two,
        Three,
        Four
    }

    public class Controller
    {
        public Controller(UserIndex userIndex)
        {
        }

        public bool IsConnected
        {
            get { return false; }
        }
    }
}
