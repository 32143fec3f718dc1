/*
 * Defines a macro as an ordered list of commands that can be written to bytes and parsed back.
 * Each command class writes its command ID and then fixed-length fields in GetBytes, and has a
 * List<byte> constructor that reads the same layout starting at index 0. Macro.GetBytes joins
 * these and appends a 0x00 end byte. The byte[] constructor walks the input through a table from
 * command ID to type and length, building each command by reflection. Color and intensity floats
 * are scaled to 0–255 on write and divided by 255 on read.
 */
using System.Collections.Generic;
using RennoVex.Language;
using System;

namespace RennoVex.Internal.Macros
{
    /// <summary>
    /// Pairs a command type with its total encoded length in bytes, counting the leading command ID
    /// byte.
    /// </summary>
    internal class MacroCommandInfo
    {
        public readonly int Length;
        public readonly Type Type;

        public MacroCommandInfo(Type type, int length)
        {
            Type = type;
            Length = length;
        }
    }

    public class Macro
    {
		List<IMacroCommand> commands = new List<IMacroCommand>();
        /// <summary>
        /// Filled only by the byte[] constructor; macros built through the other constructors leave
        /// it empty.
        /// </summary>
        internal Dictionary<byte, MacroCommandInfo> commandTypes = new Dictionary<byte, MacroCommandInfo>();

        /// <summary>
        /// Held on the object only; GetBytes does not write it and parsing does not set it.
        /// </summary>
        public MacroFlags Flags = MacroFlags.None;

        public Macro()
        {
        }

        public Macro(MacroFlags flags)
        {
            Flags = flags;
        }

        /// <summary>
        /// Parses a serialized macro. It reads a command ID, looks up that command's length, hands
        /// exactly that many bytes to the matching command type, and repeats until the data ends or
        /// an unknown ID is met.
        /// </summary>
        public Macro(byte[] macroData)
        {
            // Null or empty input gives a macro with no commands and an empty command table.
            if (macroData == null || macroData.Length == 0)
            {
                return;
            }

            registerCommands();

            // The bytes are copied into a List<byte> because GetRange and every command
            // constructor work on lists.
            List<byte> data = new List<byte>();
            for (int i = 0; i < macroData.Length; i++)
            {
                data.Add(macroData[i]);
            }

            int curPos = 0;

            while (curPos < data.Count)
            {
                byte cid = data[curPos];

                MacroCommandInfo mci = null;
                commandTypes.TryGetValue(cid, out mci);

                // An unregistered ID ends parsing silently; the commands read so far are kept and
                // any bytes after that ID are ignored.
                if (mci == null)
                    break;

                // GetRange throws if fewer than mci.Length bytes remain, so a truncated last
                // command makes the whole constructor fail. The slice starts with the ID byte,
                // which is why each command constructor reads its fields from index 1.
                List<byte> commandData = data.GetRange(curPos, mci.Length);
                // Activator picks the constructor that takes a List<byte>, so each registered type
                // needs one.
                IMacroCommand cInstance = (IMacroCommand)Activator.CreateInstance(mci.Type, commandData);

                commands.Add(cInstance);

                curPos += mci.Length;
            }
        }

        /// <summary>
        /// The setter replaces the list itself, so later AddCommand and GetBytes calls act on the
        /// list the caller passed in.
        /// </summary>
        public List<IMacroCommand> Commands
        {
            get
            {
                return commands;
            }
            set
            {
                commands = value;
            }
        }

        /// <summary>
        /// Maps each command ID to its type and length; Dictionary.Add throws if two registered
        /// commands share an ID.
        /// </summary>
        private void registerCommands()
        {
            commandTypes.Add(MacroRGBLEDCommand.CommandID, new MacroCommandInfo(typeof(MacroRGBLEDCommand), MacroRGBLEDCommand.CommandLength));
            commandTypes.Add(MacroRollCommand.CommandID, new MacroCommandInfo(typeof(MacroRollCommand), MacroRollCommand.CommandLength));
            commandTypes.Add(MacroRoll2Command.CommandID, new MacroCommandInfo(typeof(MacroRoll2Command), MacroRoll2Command.CommandLength));
            commandTypes.Add(MacroRollSD1Command.CommandID, new MacroCommandInfo(typeof(MacroRollSD1Command), MacroRollSD1Command.CommandLength));
            commandTypes.Add(MacroRollSD1SPD1Command.CommandID, new MacroCommandInfo(typeof(MacroRollSD1SPD1Command), MacroRollSD1SPD1Command.CommandLength));
            commandTypes.Add(MacroRollSD1SPD2Command.CommandID, new MacroCommandInfo(typeof(MacroRollSD1SPD2Command), MacroRollSD1SPD2Command.CommandLength));
            commandTypes.Add(MacroFadeCommand.CommandID, new MacroCommandInfo(typeof(MacroFadeCommand), MacroFadeCommand.CommandLength));
            commandTypes.Add(MacroSetSpeedCommand.CommandID, new MacroCommandInfo(typeof(MacroSetSpeedCommand), MacroSetSpeedCommand.CommandLength));
            commandTypes.Add(MacroLoopForCommand.CommandID, new MacroCommandInfo(typeof(MacroLoopForCommand), MacroLoopForCommand.CommandLength));
            commandTypes.Add(MacroLoopEndCommand.CommandID, new MacroCommandInfo(typeof(MacroLoopEndCommand), MacroLoopEndCommand.CommandLength));
            commandTypes.Add(MacroDelayCommand.CommandID, new MacroCommandInfo(typeof(MacroDelayCommand), MacroDelayCommand.CommandLength));
            commandTypes.Add(MacroRawMotorCommand.CommandID, new MacroCommandInfo(typeof(MacroRawMotorCommand), MacroRawMotorCommand.CommandLength));
            commandTypes.Add(MacroStabilizationCommand.CommandID, new MacroCommandInfo(typeof(MacroStabilizationCommand), MacroStabilizationCommand.CommandLength));
            commandTypes.Add(MacroBackLEDCommand.CommandID, new MacroCommandInfo(typeof(MacroBackLEDCommand), MacroBackLEDCommand.CommandLength));
            commandTypes.Add(MacroWaitUntilStopCommand.CommandID, new MacroCommandInfo(typeof(MacroWaitUntilStopCommand), MacroWaitUntilStopCommand.CommandLength));
            commandTypes.Add(MacroGotoCommand.CommandID, new MacroCommandInfo(typeof(MacroGotoCommand), MacroGotoCommand.CommandLength));
            commandTypes.Add(MacroSetSD1Command.CommandID, new MacroCommandInfo(typeof(MacroSetSD1Command), MacroSetSD1Command.CommandLength));
            commandTypes.Add(MacroSetSD2Command.CommandID, new MacroCommandInfo(typeof(MacroSetSD2Command), MacroSetSD2Command.CommandLength));
            commandTypes.Add(MacroSetSPD1Command.CommandID, new MacroCommandInfo(typeof(MacroSetSPD1Command), MacroSetSPD1Command.CommandLength));
            commandTypes.Add(MacroSetSPD2Command.CommandID, new MacroCommandInfo(typeof(MacroSetSPD2Command), MacroSetSPD2Command.CommandLength));
            commandTypes.Add(MacroRotateCommand.CommandID, new MacroCommandInfo(typeof(MacroRotateCommand), MacroRotateCommand.CommandLength));
            commandTypes.Add(MacroRotateSD1Command.CommandID, new MacroCommandInfo(typeof(MacroRotateSD1Command), MacroRotateSD1Command.CommandLength));
            commandTypes.Add(MacroRotateSD2Command.CommandID, new MacroCommandInfo(typeof(MacroRotateSD2Command), MacroRotateSD2Command.CommandLength));
        }

        public void AddCommand(IMacroCommand command)
        {
            commands.Add(command);
        }

        /// <summary>
        /// Returns each command's bytes in list order followed by a single 0x00; a macro with no
        /// commands gives just that one byte.
        /// </summary>
        public List<byte> GetBytes()
        {
            List<byte> data = new List<byte>();

            foreach (IMacroCommand c in commands)
            {
                data.AddRange(c.GetBytes());
            }

            //end byte
            data.Add(0x00);

            return data;
        }
    }

    /// <summary>
    /// Set the RGB LED on SYTAVAN
    /// </summary>
    public class MacroRGBLEDCommand : IMacroCommand
    {
        /// <summary>
        /// Encoded as ID, red, green, blue and delay, one byte each, five bytes in total.
        /// </summary>
        public static byte CommandID = 0x07;
        public static int CommandLength = 5;

        public float m_blue = 0;
        public float m_green = 0;
        public float m_red = 0;

        public byte m_delay = 0x80;


        public MacroRGBLEDCommand()
        {
        }

        public MacroRGBLEDCommand(List<byte> data)
        {
            // Each channel byte is divided by 255, so 255 reads back as 1 and 0 as 0.
            m_red = (float)(data[1] / 255.0);
            m_green = (float)(data[2] / 255.0);
            m_blue = (float)(data[3] / 255.0);
            m_delay = data[4];
        }

        public MacroRGBLEDCommand(float red, float green, float blue, byte delay)
        {
            m_red = red;
            m_green = green;
            m_blue = blue;
            m_delay = delay;
        }

        public List<byte> GetBytes()
        {
            List<byte> data = new List<byte>();
            data.Add(CommandID);
            // The cast truncates, so 0.5 becomes 127 and reads back as about 0.498 rather than
            // 0.5.
            data.Add((byte)(m_red * 255));
            data.Add((byte)(m_green * 255));
            data.Add((byte)(m_blue * 255));
            data.Add(m_delay);
            return data;
        }
    }
	
	
	/// <summary>
	/// Uses the same color layout as MacroRGBLEDCommand, except that the delay takes two bytes
	/// written by BitUtils, giving six bytes: ID, red, green, blue, then the delay.
	/// </summary>
	public class MacroFadeCommand : IMacroCommand
	{
		public static byte CommandID = 0x14;
		public static int CommandLength = 6;
		
		public float m_blue = 0;
		public float m_green = 0;
		public float m_red = 0;
		
		public ushort m_delay = 0x80;
		
		
		public MacroFadeCommand()
		{
		}

		public MacroFadeCommand(List<byte> data)
		{
			m_red = (float)(data[1] / 255.0);
			m_green = (float)(data[2] / 255.0);
			m_blue = (float)(data[3] / 255.0);
            // The delay is read from indexes 4 and 5 with the same flag that GetBytes passes when
            // writing it.
            m_delay = Utils.BitUtils.ToUInt16(data.ToArray(), 4, false);
        }
		
		public MacroFadeCommand(float red, float green, float blue, ushort delay)
		{
			m_red = red;
			m_green = green;
			m_blue = blue;
			m_delay = delay;
		}
		
		public List<byte> GetBytes()
		{
			List<byte> data = new List<byte>();
			data.Add(CommandID);
			data.Add((byte)(m_red * 255));
			data.Add((byte)(m_green * 255));
			data.Add((byte)(m_blue * 255));
            // BitUtils splits the ushort into two bytes, and both are appended in the order it
            // returns them.
            byte[] dataSet = Utils.BitUtils.UnsignedValueToByteArray(m_delay, 2, false);
            data.Add(dataSet[0]);
            data.Add(dataSet[1]);
			return data;
		}
	}
	

    /// <summary>
    /// sets back LED in SYTAVAN
    /// </summary>
    public class MacroBackLEDCommand : IMacroCommand
    {
        /// <summary>
        /// Encoded as the ID, the intensity scaled to one byte, and a one-byte delay.
        /// </summary>
        public static byte CommandID = 0x09;
        public static int CommandLength = 3;

        public float m_intensity = 1;
        public byte m_delay;

        public MacroBackLEDCommand()
        {
        }

        public MacroBackLEDCommand(List<byte> data)
        {
            // A raw byte of 128 reads back as about 0.502.
            m_intensity = (float)(data[1] / 255.0);
            m_delay = data[2];
        }

        public MacroBackLEDCommand(float intensity, byte delay)
        {
            m_intensity = intensity;
            m_delay = delay;
        }

        public List<byte> GetBytes()
        {
            List<byte> data = new List<byte>();
            data.Add(CommandID);
            data.Add((byte)(m_intensity * 255));
            data.Add(m_delay);
            return data;
        }
    }

    /// <summary>
    /// Adds a delay between macro commands
    /// </summary>
    public class MacroDelayCommand : IMacroCommand
    {
        /// <summary>
        /// Encoded as the ID plus a two-byte delay, three bytes in all, so the delay can reach
        /// 65535.
        /// </summary>
        public static byte CommandID = 0x0B;
        public static int CommandLength = 3;

        public ushort m_delay = 0x80;

        public MacroDelayCommand()
        {
        }

        public MacroDelayCommand(List<byte> data)
        {

            // The delay starts at index 1, right after the ID byte.
            m_delay = Utils.BitUtils.ToUInt16(data.ToArray(), 1, false);
        }

        public MacroDelayCommand(ushort delay)
        {
            m_delay = delay;
        }

        public List<byte> GetBytes()
        {
            List<byte> data = new List<byte>();
            data.Add(CommandID);
            byte[] dataSet = Utils.BitUtils.UnsignedValueToByteArray(m_delay, 2, false);
            data.Add(dataSet[0]);
            data.Add(dataSet[1]);
            return data;
        }
    }


    public class MacroWaitUntilStopCommand : IMacroCommand
    {
        /// <summary>
        /// Uses the same three-byte layout as MacroDelayCommand, under its own ID.
        /// </summary>
        public static byte CommandID = 0x19;
        public static int CommandLength = 3;
        public ushort m_delay = 0x80;

        public MacroWaitUntilStopCommand()
        {
        }

        public MacroWaitUntilStopCommand(List<byte> data)
        {
            m_delay = Utils.BitUtils.ToUInt16(data.ToArray(), 1, false);
        }

        public MacroWaitUntilStopCommand(ushort delay)
        {
            m_delay = delay;
        }

        public List<byte> GetBytes()
        {
            List<byte> data = new List<byte>();
            data.Add(CommandID);
            byte[] dataSet = Utils.BitUtils.UnsignedValueToByteArray(m_delay, 2, false);
            data.Add(dataSet[0]);
            data.Add(dataSet[1]);
            return data;
        }
    }

    public class MacroRollCommand : IMacroCommand
    {
        /// <summary>
        /// Encoded as the ID, the speed scaled to one byte, the heading in two bytes, then a
        /// one-byte delay: five bytes in all.
        /// </summary>
        public static byte CommandID = 0x05;
        public static int CommandLength = 5;

        public float m_speed;
        public ushort m_heading;
        public byte m_delay = 0x80;


        public MacroRollCommand()
        { }

        public MacroRollCommand(List<byte> data)
        {
            m_speed = (float)(data[1] / 255.0);
            // The heading sits at indexes 2 and 3 and is read with the same BitUtils flag used
            // when writing it.
            m_heading = Utils.BitUtils.ToUInt16(data.ToArray(), 2, false);
            m_delay = data[4];
        }

        public MacroRollCommand(float speed, ushort heading, byte delay)
        {
            m_speed = speed;
            m_heading = heading;
            m_delay = delay;
        }

        public List<byte> GetBytes()
        {
            List<byte> data = new List<byte>();
            data.Add(CommandID);
            // A speed of 1 encodes as 255, and 0.5 encodes as 127 because the cast truncates.
            data.Add((byte)(m_speed * 255));
            byte[] dataSet = Utils.BitUtils.UnsignedValueToByteArray(m_heading, 2, false);
            data.Add(dataSet[0]);
            data.Add(dataSet[1]);
            data.Add(m_delay);
            return data;
        }
    }
    


}
