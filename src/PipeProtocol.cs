/*
 * Defines a framed byte protocol in which each frame is one type byte followed by a payload whose
 * fixed length depends on the type. Frame checks the payload size against PayloadLength and copies
 * it after the type byte, and StatusFrame builds a status frame from two clamped counts.
 */
using System;

namespace PhoneKvm
{
    public static class PipeProtocol
    {
        public const string Name = "PhoneKvmHost";

        public const byte TypeMouse    = (byte)'M';
        public const byte TypeKeyboard = (byte)'K';
        public const byte TypeQuit     = (byte)'Q';
        public const byte TypeStatus   = (byte)'S';

        // Payload length excluding the type byte; -1 for an unknown type.
        public static int PayloadLength(byte type)
        {
            switch (type)
            {
                case TypeMouse:    return 6;
                case TypeKeyboard: return 8;
                case TypeQuit:     return 0;
                case TypeStatus:   return 2;
                default:       return -1;
            }
        }

        public static byte[] Frame(byte type, byte[] payload)
        {
            int expected = PayloadLength(type);

            // An unknown type gives an expected length of -1, which no array length can match, so
            // unknown types always throw here.
            if (payload.Length != expected)
            {
                throw new ArgumentException(
                    "frame " + (char)type + " needs a payload of " + expected + " bytes, got " + payload.Length);
            }

            byte[] frame = new byte[1 + payload.Length];

            frame[0] = type;
            Array.Copy(payload, 0, frame, 1, payload.Length);

            return frame;
        }

        public static byte[] StatusFrame(int mouse, int keyboard)
        {
            // For example, StatusFrame(300, -5) gives the payload {255, 0} and the frame {'S',
            // 255, 0}.
            return Frame(TypeStatus, new[] { Clamp(mouse), Clamp(keyboard) });
        }

        static byte Clamp(int value)
        {
            // Out-of-range values saturate instead of wrapping modulo 256, so 256 becomes 255
            // rather than 0.
            if (value < 0)
            {
                return 0;
            }

            return value > 255 ? (byte)255 : (byte)value;
        }
    }
}
