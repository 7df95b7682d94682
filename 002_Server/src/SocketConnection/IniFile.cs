/*
 * Wraps the kernel32 profile functions to read and write values in one INI file, whose path is
 * fixed when the object is built.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace Utils
{
  public class IniFile
  {
   [DllImport("kernel32")] 
   private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
 
   [DllImport("kernel32")]
   private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

   [DllImport("kernel32")]
   private static extern int GetPrivateProfileString(string section, string key, string def, [Out] char[] retVal, int size, string filePath);
 
   private string path;
 
   // constructor
   public IniFile(string INIPath)
   {
     path = INIPath;
   }
 
   // считывает из ini-файла значение "параметра" в секции "section"
   public string iniGet(string section, string param)
   {
     // Values longer than the 255-character buffer come back cut short, and a missing key yields
     // the empty default.
     StringBuilder stRetVal = new StringBuilder(255);
     GetPrivateProfileString(section, param, "", stRetVal, 255, path);
     return stRetVal.ToString();
   }
 
   // считывает из ini-файла секцию "section"
   public string iniGetSection(string section)
   {
     char[] stRetVal = new char[2048]; // 2Kb - должно хватить
     // With a null key the API copies every key name in the section, each ended by a null
     // character. The names stay separated by nulls in the returned string, and only the trailing
     // ones are trimmed; data past 2048 characters is lost.
     int len = GetPrivateProfileString(section, null, "", stRetVal, 2048, path);
     return new string(stRetVal, 0, len).TrimEnd('\0');
   }

   /// добавляет в ini-файл значение "param" параметра "name" в секцию "section"
   public void iniWrite(string section, string name, string param)
   {
     WritePrivateProfileString(section, name, param, path);
   }

   public string IniReadValue(string Section, string Key)
	 {
     StringBuilder temp = new StringBuilder(255);
     int i = GetPrivateProfileString(Section, Key, "", temp, 255, path);
     return temp.ToString();
    }

    public void IniWriteValue(string Section, string Key, string Value)
    {
      // The profile API creates the file or the section when it does not exist yet.
      WritePrivateProfileString(Section, Key, Value, this.path);
    }

  }
}
