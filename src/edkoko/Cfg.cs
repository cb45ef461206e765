/*
 * Reads and writes settings in edkoko.ini beside the executing assembly through the Win32
 * profile-string functions, all under one section. Each instance fixes the full path once, and
 * every read and write goes to the file itself, so a value written through one instance reaches
 * later reads through another.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;

namespace edkoko
{
  public class Cfg
  {
    private const string _section = "...";

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    static extern long WritePrivateProfileString(string Section, string Key, string Value, string FilePath);

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    static extern int GetPrivateProfileString(string Section, string Key, string Default, StringBuilder RetVal, int Size, string FilePath);

    private string EXE = Assembly.GetExecutingAssembly().GetName().Name;

    private string pathToIni;

    public Cfg()
    {
      pathToIni = new FileInfo(GetIniFilePath() ?? EXE + ".ini").FullName;
    }

    /// <summary>
    /// returns value of key from ini
    /// using default section name 
    /// </summary>
    public string ReadValue(string key, string defValue)
    {
      try {
        // At most 254 characters and a terminator fit this buffer, so longer values come back cut
        // short; a missing key yields defValue.
        StringBuilder temp = new StringBuilder(255);
        GetPrivateProfileString(_section, key, defValue, temp, 255, pathToIni);
        return temp.ToString();
      } catch {
        return defValue;
      }
    }

    public int ReadValueInt(string _key, int _defValue)
    {
      var retVal = 0;
      // The default travels as text and is parsed back: a missing key with default 400 gives 400,
      // and a stored "abc" also gives 400.
      if (int.TryParse(ReadValue(_key, _defValue.ToString()), out retVal))
        return retVal;
      return _defValue;
    }

    /// <summary>
    /// write key with value to ini
    /// using default section name
    /// </summary>
    public void WriteValue(string key, string value)
    {
      WritePrivateProfileString(_section, key, value, pathToIni);
    }

    private string GetIniFilePath()
    {
      var url = new Uri(Assembly.GetExecutingAssembly().Location);
      var pd = Path.GetDirectoryName(url.LocalPath);
      return pd + Path.DirectorySeparatorChar + "edkoko.ini";
    }
  }
}
