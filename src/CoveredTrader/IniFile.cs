/*
 * Reads and writes key/value pairs in the INI file named by path through the Win32 private-profile
 * functions, one call per value, with nothing cached.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace CoveredTrader
{
    //*************************************************************************************
    //* 讀取INI檔                                                                          *
    //*************************************************************************************
    class IniFile
    {
        /// <summary>
        /// Set once by the constructor and passed unchanged to every read and write.
        /// </summary>
        public string path;

        //寫入 (覆寫)
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        //讀取
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        //建構子
        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        //指定Section寫入資料
        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, path);
        }

        //指定Section讀取資料
        public string IniReadValue(string Section, string Key)
        {
            // A missing key or file yields the empty default, and a value longer than the
            // 10240-character buffer comes back truncated.
            StringBuilder temp = new StringBuilder(10240);
            GetPrivateProfileString(Section, Key, "", temp, 10240, path);
            return temp.ToString();
        }
    }
}
