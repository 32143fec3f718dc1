/*
 * Tracks for each robot whether its macros need reinitializing, storing a version number in a
 * small text file named after the robot's identifier. The file lives under Unity's persistent data
 * path. NeedsReinitializing compares the stored number with kVersion, and UpdateMacroVersion
 * writes kVersion back. Calling it after reinitializing makes later checks return false until
 * kVersion is raised.
 */
using UnityEngine;
using System.IO;
using RennoVex.Utils;

namespace RennoVex.Internal.Persistence
{
    //-------------------------------------------------------------------------
    public class MacroVersionPersistence
    {
        //---------------------------------------------------------------------
        public static readonly int kVersion = 1;
        
        //---------------------------------------------------------------------
        public static bool NeedsReinitializing(IRobot robot) {
            int iMacroVersion = 0; 
            var filename = GetFullFilenameFromUuid(robot.Identifier);
            DLog.Info("Unpersisting " + filename); 
            if(File.Exists(filename)) {
                StreamReader streamReader = new StreamReader(filename);
                var fileContents = streamReader.ReadToEnd();
                streamReader.Close();
                DLog.Info("Unpersisted: " + fileContents); 
                // The file must hold only an integer, since Convert.ToInt32 throws on other text.
                iMacroVersion = System.Convert.ToInt32(fileContents);
            }
            // A missing file counts as version 0, so with kVersion at 1 a robot with no file needs
            // reinitializing.
            return (kVersion > iMacroVersion);             
        }
    
        //---------------------------------------------------------------------
        public static void UpdateMacroVersion(IRobot sytavan) {
            var filename = MacroVersionPersistence.GetFullFilenameFromUuid(sytavan.Identifier);
            DLog.Info("Writing Local Macro Version " + filename); 
            
            string text = System.Convert.ToString(kVersion);
            // StreamWriter replaces any existing file, so only the current version is kept.
            StreamWriter streamWriter = new StreamWriter(filename);
            streamWriter.Write(text);
            streamWriter.Close();
        }
    
        //---------------------------------------------------------------------
        static string GetFullFilenameFromUuid(string uuid) {
            return Path.Combine(Application.persistentDataPath, string.Format("{0}.MacroVersion", uuid));
        }    
    }
}
