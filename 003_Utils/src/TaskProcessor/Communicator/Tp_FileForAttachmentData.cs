/*
 * Carries a file path, a description and an AFRelationship value for one file, and maps each to
 * its own key in an IniFile section.
 */
using System.Text;
using System.Xml.Serialization;

using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_FileForAttachmentData : Tp_Base
    {
        #region ====== implementation ======
        public string filePath;
        public string fileDescription;
        public string AFRelationship;
        #endregion

        public override void Get(IniFile ini, string section, string name = "")
        {
            // Get reads exactly the three keys that Set writes, using the same key names.
            filePath = ini.GetString(section, "FilePath");
            fileDescription = ini.GetString(section, "FileDescription");
            AFRelationship = ini.GetString(section, "AFRelationship");
        }

        public override void Set(IniFile ini, string section, string name = "")
        {
            ini.SetString(section, "FilePath", filePath);
            ini.SetString(section, "FileDescription", fileDescription);
            ini.SetString(section, "AFRelationship", AFRelationship);
        }
    }
}
