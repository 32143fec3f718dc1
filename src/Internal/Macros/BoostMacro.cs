/*
 * Turns a string of color letters into a looping light macro and returns its bytes. ToByteArray
 * maps each character to a MacroFadeCommand with a fixed delay of 100. It then places the first
 * three fades, each followed by a MacroDelayCommand, inside a loop of 255 that sits between a
 * speed setting and a loop end. The result is serialized through Macro.GetBytes.
 */
using System.Collections.Generic;
using RennoVex.Language;
using RennoVex.Utils;

namespace RennoVex.Internal.Macros
{
    public class BoostMacro
    {
        private string colorCodes;

        public BoostMacro(string colorcode)
        {
            colorCodes = colorcode;
        }

        public byte[] ToByteArray()
        {

            DLog.Verbose("Generating Macro for " + colorCodes);
            // A null code falls back to "XXX", which gives grey level 0 at index 0, black at index
            // 1 (a repeat of index 0) and grey 0.68 at index 2 (all three characters match, so it
            // is kept).
            if (colorCodes == null)
            {
                colorCodes = "XXX";
            }
            
            List<MacroFadeCommand> colors = new List<MacroFadeCommand>();
            ushort delay = 100;

            for (int i = 0; i < colorCodes.Length; i++)
            {
                // The checks read the original string, not earlier replacements. So "RRR" gives
                // red, black, red: index 1 repeats index 0 and becomes 'A', while index 2 matches
                // both earlier characters and stays red.
                char cc = colorCodes[i];

                //if we think, we need a new color, but its the same as before && its not the first one
                if (i > 0 && cc == colorCodes[i-1]) 
                {
                    //all three colors are the same: keep the color
                    if (i == 2 && cc == colorCodes[0] && cc == colorCodes[1]) 
                    {
                    }
                    else 
                    {
                        //take neutral
                        cc = 'A';
                    }
                } 

                switch (cc)
                {
                    
                    case 'B':
                        colors.Add(new MacroFadeCommand(0f, 0f, 1f, delay));
                        break;
                    case 'G':
                        colors.Add(new MacroFadeCommand(0f, 1f, 0f, delay));
                        break;
                    case 'R':
                        colors.Add(new MacroFadeCommand(1f, 0f, 0f, delay));
                        break;
                    case 'P':
                        colors.Add(new MacroFadeCommand(1f, 0f, 1f, delay));
                        break;
                    case 'O':
                        colors.Add(new MacroFadeCommand(1f, 0.5f, 0f, delay));
                        break;
                    case 'Y':
                        colors.Add(new MacroFadeCommand(1f, 1f, 0f, delay));
                        break;
                    case 'W':
                        colors.Add(new MacroFadeCommand(1f, 1f, 1f, delay));
                        break;
                    case 'A':
                        colors.Add(new MacroFadeCommand(0f, 0f, 0f, delay));
                        break;
                    default:
                        // An unknown letter becomes a grey whose level grows with its position: 0
                        // at index 0, 0.34 at index 1 and 0.68 at index 2.
                        float t = i * 0.34f;
                        colors.Add(new MacroFadeCommand(t, t, t, delay));
                        //fade to some grey shade for an unknown color code
                        break;
                }
            }
          
            
            Macro macro = new Macro();
            macro.AddCommand(new MacroLoopForCommand(255));
            macro.AddCommand(new MacroSetSpeedCommand(1f, 0));
            // Indexes 0 to 2 are read directly, so the code needs at least three characters;
            // entries in colors beyond the third are built but never added.
            macro.AddCommand(colors[0]);
            macro.AddCommand(new MacroDelayCommand(delay));
            macro.AddCommand(colors[1]);
            macro.AddCommand(new MacroDelayCommand(delay));
            macro.AddCommand(colors[2]);
            macro.AddCommand(new MacroDelayCommand(delay));
            macro.AddCommand(new MacroLoopEndCommand());
            return macro.GetBytes().ToArray();
        }
    }
}
