/*
 * Defines one class per macro command, each mapping between field values and the exact byte
 * sequence for that command. The first byte is the class's CommandID and the rest hold its
 * parameters in a fixed order. Each class can be built empty with defaults, from explicit values,
 * or from a byte list that begins with the command byte. GetBytes writes the same layout back, so
 * decoding its result rebuilds the same values apart from speed rounding. Speeds are fractions
 * scaled into one byte, while headings, two-byte delays, angles and times go through BitUtils with
 * the same byte-order flag in both directions.
 */
using System.Collections.Generic;
using RennoVex.Language;
using RennoVex.Utils;

namespace RennoVex.Internal.Macros
{
    //-------------------------------------------------------------------------
    public class MacroRoll2Command : IMacroCommand
    {
        //---------------------------------------------------------------------
        public static byte CommandID = 0x1D;
        /// <summary>
        /// Total encoded size including the command byte: one for the ID, one for speed, two for
        /// heading and two for delay, matching the six bytes GetBytes emits.
        /// </summary>
        public static int CommandLength = 6;
        
        //---------------------------------------------------------------------
        public float m_speed;
        /// <summary>
        /// Heading is carried as an unsigned 16-bit value in bytes 2 and 3 of the encoding.
        /// </summary>
        public ushort m_heading;
        /// <summary>
        /// Defaults to 128 with the parameterless constructor; this delay takes two bytes, unlike
        /// the one-byte delay of the set-speed command.
        /// </summary>
        public ushort m_delay = 128;
        
        //---------------------------------------------------------------------
        public MacroRoll2Command() { }
        
        /// <summary>
        /// Decodes a list laid out as [ID, speed, heading (2 bytes), delay (2 bytes)]. Index 0 is
        /// skipped rather than checked, and the list must hold at least CommandLength bytes or
        /// indexing throws.
        /// </summary>
        public MacroRoll2Command(List<byte> data) {
            // Turns the speed byte back into a fraction: 255 gives 1.0, 0 gives 0.0 and 127 gives
            // about 0.498.
            m_speed       = (float)(data[1] / 255.0);
            // Passing the same false flag that GetBytes uses keeps the byte order consistent, so
            // an encode-decode round trip returns the same heading.
            m_heading     = BitUtils.ToUInt16(data.ToArray(), 2, false);
            m_delay       = BitUtils.ToUInt16(data.ToArray(), 4, false);
        }
        
        /// <summary>
        /// Speed is expected as a fraction from 0 to 1, since GetBytes multiplies it by 255 to fit
        /// one byte.
        /// </summary>
        public MacroRoll2Command(float speed, ushort heading, ushort delay) {
            m_speed       = speed;
            m_heading     = heading;
            m_delay       = delay;
        }
        
        //---------------------------------------------------------------------
        public List<byte> GetBytes() {
            var data = new List<byte>();
            data.Add(CommandID);
            // The cast truncates, so 0.5 becomes 127 (127.5 dropped to 127) and decoding yields
            // about 0.498 rather than exactly 0.5; only speeds from 0 to 1 land in the 0 to 255
            // byte range.
            data.Add((byte)(m_speed * 255));
            // Heading becomes exactly two bytes, appended in the order BitUtils returns them.
            var heading = BitUtils.UnsignedValueToByteArray(m_heading, 2, false);
            data.Add(heading[0]); data.Add(heading[1]);
            // Delay is likewise expanded to two bytes, which gives the fifth and sixth bytes of
            // the command.
            var delay = BitUtils.UnsignedValueToByteArray(m_delay, 2, false);
            data.Add(delay[0]); data.Add(delay[1]);
            return data;
        }
    }
    
    //-------------------------------------------------------------------------
    public class MacroSetSpeedCommand : IMacroCommand
    {
        //---------------------------------------------------------------------
        public static byte CommandID = 0x25;
        /// <summary>
        /// Three bytes: ID, speed byte and a single delay byte.
        /// </summary>
        public static int CommandLength = 3;
        
        //---------------------------------------------------------------------
        public float m_speed;
        /// <summary>
        /// One-byte delay, so it ranges from 0 to 255; defaults to 128.
        /// </summary>
        public byte m_delay = 128;
        
        //---------------------------------------------------------------------
        public MacroSetSpeedCommand() { }
        
        /// <summary>
        /// Reads the speed fraction from index 1 and the delay byte as-is from index 2; the ID at
        /// index 0 is not checked.
        /// </summary>
        public MacroSetSpeedCommand(List<byte> data) {
            m_speed   = (float)(data[1] / 255.0);
            m_delay   = data[2];
        }
        
        public MacroSetSpeedCommand(float speed, byte delay) {
            m_speed   = speed;
            m_delay   = delay;
        }
        
        //---------------------------------------------------------------------
        public List<byte> GetBytes() {
            var data = new List<byte>();
            data.Add(CommandID);
            // Uses the same truncating scale as the other speed commands, so 1.0 encodes as 255.
            data.Add((byte)(m_speed * 255));
            data.Add(m_delay);
            return data;
        }
    }
    
    //-------------------------------------------------------------------------
    public class MacroRollSD1Command : IMacroCommand
    {
        //---------------------------------------------------------------------
        public static byte CommandID = 0x06;
        /// <summary>
        /// Four bytes: ID, speed and a two-byte heading; this command carries no delay field.
        /// </summary>
        public static int CommandLength = 4;
        
        //---------------------------------------------------------------------
        public float m_speed;
        public ushort m_heading; 
        
        //---------------------------------------------------------------------
        public MacroRollSD1Command() { }
        
        /// <summary>
        /// Speed comes from index 1 and heading from indices 2 and 3.
        /// </summary>
        public MacroRollSD1Command(List<byte> data) {
            m_speed       = (float)(data[1] / 255.0);
            m_heading     = BitUtils.ToUInt16(data.ToArray(), 2, false);
        }
        
        public MacroRollSD1Command(float speed, ushort heading) {
            m_speed       = speed;
            m_heading     = heading;
        }
        
        //---------------------------------------------------------------------
        public List<byte> GetBytes() {
            var data = new List<byte>();
            data.Add(CommandID);
            data.Add((byte)(m_speed * 255));
            var heading = BitUtils.UnsignedValueToByteArray(m_heading, 2, false);
            data.Add(heading[0]); data.Add(heading[1]);
            return data;
        }
    }
        
    //-------------------------------------------------------------------------
    public class MacroRollSD1SPD1Command : IMacroCommand
    {
        //---------------------------------------------------------------------
        public static byte CommandID = 0x11;
        /// <summary>
        /// Three bytes: ID plus a two-byte heading, with no speed or delay field in the encoding.
        /// </summary>
        public static int CommandLength = 3;

        //---------------------------------------------------------------------
        public ushort m_heading;

        //---------------------------------------------------------------------
        public MacroRollSD1SPD1Command() { }

        public MacroRollSD1SPD1Command(List<byte> data)
        {
            // With no speed byte in this layout, the heading starts at index 1 instead of 2.
            m_heading = BitUtils.ToUInt16(data.ToArray(), 1, false);
        }

        public MacroRollSD1SPD1Command(ushort heading)
        {
            m_heading = heading;
        }

        //---------------------------------------------------------------------
        public List<byte> GetBytes()
        {
            var data = new List<byte>();
            data.Add(CommandID);
            var heading = BitUtils.UnsignedValueToByteArray(m_heading, 2, false);
            data.Add(heading[0]); data.Add(heading[1]);
            return data;
        }
    }
    
    //-------------------------------------------------------------------------
    public class MacroRollSD1SPD2Command : IMacroCommand
    {
        //---------------------------------------------------------------------
        public static byte CommandID = 0x12;
        /// <summary>
        /// Same layout as the SPD1 variant; only the command byte differs, so the two can be told
        /// apart solely by CommandID.
        /// </summary>
        public static int CommandLength = 3;

        //---------------------------------------------------------------------
        public ushort m_heading;

        //---------------------------------------------------------------------
        public MacroRollSD1SPD2Command() { }

        public MacroRollSD1SPD2Command(List<byte> data)
        {
            m_heading = BitUtils.ToUInt16(data.ToArray(), 1, false);
        }

        public MacroRollSD1SPD2Command(ushort heading)
        {
            m_heading = heading;
        }

        //---------------------------------------------------------------------
        public List<byte> GetBytes()
        {
            var data = new List<byte>();
            data.Add(CommandID);
            var heading = BitUtils.UnsignedValueToByteArray(m_heading, 2, false);
            data.Add(heading[0]); data.Add(heading[1]);
            return data;
        }
    }
    
    //-------------------------------------------------------------------------
    public class MacroSetSD1Command : IMacroCommand
    {
        //---------------------------------------------------------------------
        public static byte CommandID = 0x01;
        /// <summary>
        /// Three bytes: ID followed by a two-byte delay.
        /// </summary>
        public static int CommandLength = 3;

        //---------------------------------------------------------------------
        public ushort m_delay = 128;

        //---------------------------------------------------------------------
        public MacroSetSD1Command() { }

        public MacroSetSD1Command(List<byte> data)
        {
            // Delay occupies indices 1 and 2.
            m_delay = BitUtils.ToUInt16(data.ToArray(), 1, false);
        }

        public MacroSetSD1Command(ushort delay)
        {
            m_delay = delay;
        }

        //---------------------------------------------------------------------
        public List<byte> GetBytes()
        {
            var data = new List<byte>();
            data.Add(CommandID);
            var delay = BitUtils.UnsignedValueToByteArray(m_delay, 2, false);
            data.Add(delay[0]); data.Add(delay[1]);
            return data;
        }
    }
    
    //-------------------------------------------------------------------------
    public class MacroSetSD2Command : IMacroCommand
    {
        //---------------------------------------------------------------------
        public static byte CommandID = 0x02;
        /// <summary>
        /// Encoded the same way as the SD1 delay command apart from CommandID.
        /// </summary>
        public static int CommandLength = 3;

        //---------------------------------------------------------------------
        public ushort m_delay = 128;

        //---------------------------------------------------------------------
        public MacroSetSD2Command() { }

        public MacroSetSD2Command(List<byte> data)
        {
            m_delay = BitUtils.ToUInt16(data.ToArray(), 1, false);
        }

        public MacroSetSD2Command(ushort delay)
        {
            m_delay = delay;
        }

        //---------------------------------------------------------------------
        public List<byte> GetBytes()
        {
            var data = new List<byte>();
            data.Add(CommandID);
            var delay = BitUtils.UnsignedValueToByteArray(m_delay, 2, false);
            data.Add(delay[0]); data.Add(delay[1]);
            return data;
        }
    }
    
    //-------------------------------------------------------------------------
    public class MacroSetSPD1Command : IMacroCommand
    {
        //---------------------------------------------------------------------
        public static byte CommandID = 0x0F;
        /// <summary>
        /// Two bytes: ID and one speed byte.
        /// </summary>
        public static int CommandLength = 2;

        //---------------------------------------------------------------------
        public float m_speed;
        
        //---------------------------------------------------------------------
        public MacroSetSPD1Command() { }

        public MacroSetSPD1Command(List<byte> data)
        {
            // Speed is the only parameter and is scaled back to the 0 to 1 range.
            m_speed       = (float)(data[1] / 255.0);
        }

        public MacroSetSPD1Command(float speed)
        {
            m_speed       = speed;
        }

        //---------------------------------------------------------------------
        public List<byte> GetBytes()
        {
            var data = new List<byte>();
            data.Add(CommandID);
            data.Add((byte)(m_speed * 255));
            return data;
        }
    }
    
    //-------------------------------------------------------------------------
    public class MacroSetSPD2Command : IMacroCommand
    {
        //---------------------------------------------------------------------
        public static byte CommandID = 0x10;
        /// <summary>
        /// Same two-byte layout as the SPD1 speed command, distinguished only by CommandID.
        /// </summary>
        public static int CommandLength = 2;

        //---------------------------------------------------------------------
        public float m_speed;
        
        //---------------------------------------------------------------------
        public MacroSetSPD2Command() { }

        public MacroSetSPD2Command(List<byte> data)
        {
            m_speed       = (float)(data[1] / 255.0);
        }

        public MacroSetSPD2Command(float speed)
        {
            m_speed       = speed;
        }

        //---------------------------------------------------------------------
        public List<byte> GetBytes()
        {
            var data = new List<byte>();
            data.Add(CommandID);
            data.Add((byte)(m_speed * 255));
            return data;
        }
    }
    
    //-------------------------------------------------------------------------
    public class MacroGotoCommand : IMacroCommand
    {
        //---------------------------------------------------------------------
        public static byte CommandID = 0x0C;
        /// <summary>
        /// Two bytes: ID plus a single target byte.
        /// </summary>
        public static int CommandLength = 2;
        
        //---------------------------------------------------------------------
        public byte m_targetId = 0xFF;

        //---------------------------------------------------------------------
        public MacroGotoCommand() { }

        public MacroGotoCommand(List<byte> data) {
            // The target is copied raw from index 1, with no scaling.
            m_targetId = data[1];
        }

        public MacroGotoCommand(byte targetId) {
            m_targetId = targetId;
        }

        //---------------------------------------------------------------------
        public List<byte> GetBytes() {
            var data = new List<byte>();
            data.Add(CommandID);
            data.Add(m_targetId);
            return data;
        }
    }
    
    //-------------------------------------------------------------------------
    public class MacroLoopForCommand : IMacroCommand
    {
        //---------------------------------------------------------------------
        public static byte CommandID = 0x1E;
        /// <summary>
        /// Two bytes: ID plus one count byte; the byte type limits the count to 0 to 255, and it
        /// defaults to 128.
        /// </summary>
        public static int CommandLength = 2;
        
        //---------------------------------------------------------------------
        public byte m_count = 128;

        //---------------------------------------------------------------------
        public MacroLoopForCommand() { }

        public MacroLoopForCommand(List<byte> data) {
            m_count = data[1];
        }

        public MacroLoopForCommand(byte count) {
            m_count = count;
        }

        //---------------------------------------------------------------------
        public List<byte> GetBytes() {
            var data = new List<byte>();
            data.Add(CommandID);
            data.Add(m_count);
            return data;
        }
    }
    
    //-------------------------------------------------------------------------
    public class MacroLoopEndCommand : IMacroCommand
    {
        //---------------------------------------------------------------------
        public static byte CommandID = 0x1F;
        /// <summary>
        /// Only the command byte; there are no parameters to encode.
        /// </summary>
        public static int CommandLength = 1;

        //---------------------------------------------------------------------
        public MacroLoopEndCommand() { }

        /// <summary>
        /// Takes a byte list like the other decoding constructors but reads nothing from it, since
        /// the command has no parameters.
        /// </summary>
        public MacroLoopEndCommand(List<byte> data) { }

        //---------------------------------------------------------------------
        public List<byte> GetBytes() {
            var data = new List<byte>();
            data.Add(CommandID);
            return data;
        }
    }
    
    //-------------------------------------------------------------------------
    public class MacroRawMotorCommand : IMacroCommand
    {
        //---------------------------------------------------------------------
        public static byte CommandID = 0x0A;
        /// <summary>
        /// Six bytes: ID, left mode, left speed, right mode, right speed and delay, one byte each.
        /// </summary>
        public static int CommandLength = 6;
        
        //---------------------------------------------------------------------
        public MacroRawMotorMode m_leftMode;
        /// <summary>
        /// Motor speeds are raw bytes sent as given, not fractions scaled by 255 as in the roll
        /// commands.
        /// </summary>
        public byte              m_leftSpeed;
        public MacroRawMotorMode m_rightMode;
        public byte              m_rightSpeed;
        public byte              m_delay;
        
        //---------------------------------------------------------------------
        public MacroRawMotorCommand(MacroRawMotorMode leftMode, byte leftSpeed, MacroRawMotorMode rightMode, byte rightSpeed, byte delay) {
            m_leftMode    = leftMode;
            m_leftSpeed   = leftSpeed;
            m_rightMode   = rightMode;
            m_rightSpeed  = rightSpeed;
            m_delay       = delay;
        }
        
        /// <summary>
        /// Shorthand that fills the delay byte with 0.
        /// </summary>
        public MacroRawMotorCommand(MacroRawMotorMode leftMode, byte leftSpeed, MacroRawMotorMode rightMode, byte rightSpeed) {
            m_leftMode    = leftMode;
            m_leftSpeed   = leftSpeed;
            m_rightMode   = rightMode;
            m_rightSpeed  = rightSpeed;
            m_delay       = 0;
        }
        
        //---------------------------------------------------------------------
        public MacroRawMotorCommand(List<byte> data) {
            // Each mode is cast straight from its byte, so an unrecognized byte yields an enum
            // value with no named member rather than an error.
            m_leftMode    = (MacroRawMotorMode)data[1];
            m_leftSpeed   = data[2];
            m_rightMode   = (MacroRawMotorMode)data[3];
            m_rightSpeed  = data[4];
            m_delay       = data[5];
        }
        
        //---------------------------------------------------------------------
        public List<byte> GetBytes() {
            var data = new List<byte>();
            data.Add(CommandID);
            // Modes are narrowed to one byte, so a mode round-trips only if its value lies in 0 to
            // 255.
            data.Add((byte)m_leftMode);
            data.Add(m_leftSpeed);
            data.Add((byte)m_rightMode);
            data.Add(m_rightSpeed);
            data.Add(m_delay);
            return data;
        }
    }
    
    //-------------------------------------------------------------------------
    public class MacroStabilizationCommand : IMacroCommand
    {
        //---------------------------------------------------------------------
        public static byte CommandID = 0x03;
        /// <summary>
        /// Three bytes: ID, an on/off byte and a delay byte.
        /// </summary>
        public static int CommandLength = 3;
        
        //---------------------------------------------------------------------
        public bool m_stabilization;
        public byte m_delay;
        
        //---------------------------------------------------------------------
        public MacroStabilizationCommand(bool stabilization, byte delay) {
            m_stabilization = stabilization;
            m_delay = delay;
        }
        
        /// <summary>
        /// Shorthand that fills the delay byte with 0.
        /// </summary>
        public MacroStabilizationCommand(bool stabilization) {
            m_stabilization = stabilization;
            m_delay = 0;
        }
        
        //---------------------------------------------------------------------
        public MacroStabilizationCommand(List<byte> data) {
            // Any nonzero byte counts as enabled, so 2 decodes to true and then re-encodes as 1.
            m_stabilization = data[1] >= 1;
            m_delay         = data[2];
        }
        
        //---------------------------------------------------------------------
        public List<byte> GetBytes() {
            var data = new List<byte>();
            data.Add(CommandID);
            // The flag is written as exactly 1 or 0.
            if (m_stabilization) {
                data.Add(1);
            }
            else {
                data.Add(0);
            }
            data.Add(m_delay);
            return data;
        }
    }
    
    //-------------------------------------------------------------------------
    public class MacroRotateCommand : IMacroCommand
    {
        //---------------------------------------------------------------------
        public static byte CommandID = 0x1A;
        /// <summary>
        /// Five bytes: ID, a two-byte signed angle and a two-byte unsigned time.
        /// </summary>
        public static int CommandLength = 5;
        
        //---------------------------------------------------------------------
        public short  m_angle;
        public ushort m_time;
        
        //---------------------------------------------------------------------
        public MacroRotateCommand() { }
        
        public MacroRotateCommand(List<byte> data) {
            // Reads the angle as unsigned and reinterprets it as signed through the narrowing
            // cast, which keeps the bit pattern: 65436 becomes -100.
            m_angle = (short)BitUtils.ToUInt16(data.ToArray(), 1, false);
            // Time follows the angle at indices 3 and 4.
            m_time  = BitUtils.ToUInt16(data.ToArray(), 3, false);
        }
        
        public MacroRotateCommand(short angle, ushort time) {
            m_angle = angle;
            m_time  = time;
        }
        
        //---------------------------------------------------------------------
        public List<byte> GetBytes() {
            var data = new List<byte>();
            data.Add(CommandID);
            // Encoded with the signed converter, the counterpart of the cast to short on decoding.
            var angle = BitUtils.SignedValueToByteArray(m_angle, 2, false);
            data.Add(angle[0]); data.Add(angle[1]);
            var time = BitUtils.UnsignedValueToByteArray(m_time, 2, false);
            data.Add(time[0]); data.Add(time[1]);
            return data;
        }
    }
    
    //-------------------------------------------------------------------------
    public class MacroRotateSD1Command : IMacroCommand
    {
        //---------------------------------------------------------------------
        public static byte CommandID = 0x21;
        /// <summary>
        /// Three bytes: ID plus a two-byte signed angle, with no time field.
        /// </summary>
        public static int CommandLength = 3;

        //---------------------------------------------------------------------
        public short m_angle;

        //---------------------------------------------------------------------
        public MacroRotateSD1Command() { }

        public MacroRotateSD1Command(List<byte> data)
        {
            // Same unsigned read and cast to short as the timed rotate, starting at index 1
            // because there is no time field.
            m_angle = (short)BitUtils.ToUInt16(data.ToArray(), 1, false);
        }

        public MacroRotateSD1Command(short angle)
        {
            m_angle = angle;
        }

        //---------------------------------------------------------------------
        public List<byte> GetBytes()
        {
            var data = new List<byte>();
            data.Add(CommandID);
            var angle = BitUtils.SignedValueToByteArray(m_angle, 2, false);
            data.Add(angle[0]); data.Add(angle[1]);
            return data;
        }
    }
    
    //-------------------------------------------------------------------------
    public class MacroRotateSD2Command : IMacroCommand
    {
        //---------------------------------------------------------------------
        public static byte CommandID = 0x22;
        /// <summary>
        /// Same layout as the SD1 rotate; only CommandID separates them.
        /// </summary>
        public static int CommandLength = 3;

        //---------------------------------------------------------------------
        public short m_angle;

        //---------------------------------------------------------------------
        public MacroRotateSD2Command() { }

        public MacroRotateSD2Command(List<byte> data)
        {
            m_angle = (short)BitUtils.ToUInt16(data.ToArray(), 1, false);
        }

        public MacroRotateSD2Command(short angle)
        {
            m_angle = angle;
        }

        //---------------------------------------------------------------------
        public List<byte> GetBytes()
        {
            var data = new List<byte>();
            data.Add(CommandID);
            var angle = BitUtils.SignedValueToByteArray(m_angle, 2, false);
            data.Add(angle[0]); data.Add(angle[1]);
            return data;
        }
    }
}
