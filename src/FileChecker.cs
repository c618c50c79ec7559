/*
 * Checks whether a file is a valid update image by reading fixed byte fields at set offsets. The
 * constructor reads the version field first, then the file-type tag, and sets IsValid only when
 * both pass. Version can be filled even when the type check later fails.
 */
using System;
using System.Text;

namespace DZRUpdater
{
    class FileChecker
    {
        bool m_valid = false;
        string m_version = "";

        // data position for version
        const int VersionPos = 0x001bffcb;
        const int VersionLength = 4;

        // data position for FileType
        const int FileTypePos = 0x001bffdf;
        const int FileTypeLength = 8;

        const string FileType = "DZR_PROG";

        public FileChecker(string path)
        {
            Read(path);
        }

        public string Version { get { return m_version; } }
        public bool IsValid { get { return m_valid;  } }

        /// <summary>
        /// The stream is opened outside any try block, so a missing or unreadable file throws from
        /// the constructor instead of just leaving IsValid false.
        /// </summary>
        void Read(string path)
        {
            using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                if (!ReadVersion(stream)) { return; }

                if (!ReadFileType(stream)) { return; }

                m_valid = true;
            }
        }

        bool ReadVersion(System.IO.FileStream stream)
        {
            try
            {
                stream.Seek(VersionPos, System.IO.SeekOrigin.Begin);
                byte[] rdData = new byte[VersionLength];
                if (stream.Read(rdData, 0, rdData.Length) != VersionLength) { return false; }

                string verNo = new System.Text.ASCIIEncoding().GetString(rdData);

                m_version = ToVersionString(verNo);
            }
            catch
            {
                return false;
            }

            if (m_version == "") { return false; }

            return true;
        }

        /// <summary>
        /// Needs exactly four characters starting with V. Example: V123 becomes V1.2.3, while any
        /// other leading character returns an empty string, and ReadVersion then treats that as
        /// failure.
        /// </summary>
        string ToVersionString(string ver)
        {
            if (ver.Length != VersionLength) { return ""; }

            if (ver[0] != 'V') { return ""; }

            return $"V{ver[1]}.{ver[2]}.{ver[3]}";
        }

        bool ReadFileType(System.IO.FileStream stream)
        {
            try
            {
                stream.Seek(FileTypePos, System.IO.SeekOrigin.Begin);
                byte[] rdData = new byte[FileTypeLength];
                if (stream.Read(rdData, 0, rdData.Length) != FileTypeLength) { return false; }

                string typeStr = new System.Text.ASCIIEncoding().GetString(rdData);
                // The whole eight-byte field must equal the tag exactly, with no trimming, so any
                // padding or case difference makes the check fail.
                if (typeStr != FileType) { return false; }
            }
            catch
            {
                return false;
            }

            return true;
        }

    }
}
