/*
 * Keeps each expert's card as a folder whose name is the expert's ID, holding a DATA.xml file of
 * fixed child elements under ROOT. Static helpers create a folder, delete it or test whether it
 * exists. Opening a card builds the default XML first if the file is absent, then loads it into
 * one XmlDocument that every property reads. Each setter edits that in-memory node and saves the
 * whole file at once, so no separate save call exists or is needed. TMeasurementExpertRoleClass
 * sorts role values into the CITO and cardiologist groups.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;

namespace MeasurementExperts 
{
  /// <summary>
  /// Static role checks; any role not listed in a switch falls through to false.
  /// </summary>
  public class TMeasurementExpertRoleClass
  {
    /// <summary>
    /// Expert counts as CITO here, so the group is Expert, the two CITO expert roles and the two
    /// CITO cardiologist roles.
    /// </summary>
    public static bool IsCITO(TMeasurementExpertRole Role)
    {
      switch(Role)
      {
        case TMeasurementExpertRole.Expert                 :
        case TMeasurementExpertRole.CITOExpert             :
        case TMeasurementExpertRole.CITOOnlyExpert         :
        case TMeasurementExpertRole.CITOCardiolog          :
        case TMeasurementExpertRole.CITOOnlyCardiolog      :
          return true;
      }
      return false;
    }
    /// <summary>
    /// Only the two CITO cardiologist roles pass, so every cardiologist role also passes IsCITO.
    /// </summary>
    public static bool IsCardiolog(TMeasurementExpertRole Role)
    {
      switch(Role)
      {
        case TMeasurementExpertRole.CITOCardiolog          :
        case TMeasurementExpertRole.CITOOnlyCardiolog      :
          return true;
      }
      return false;
    }
  }

  /// <summary>
  /// Карточка эксперта
  /// </summary>
  public class TMeasurementExpert : IDisposable
	{
    #region Создание экземпляра 
    public const string LogFolderName = "LOG"; 
    /// <summary>
    /// Returns only the new folder name, an upper-cased GUID, which also becomes the expert's ID;
    /// callers join it with pExpertsFolder themselves to open the card.
    /// </summary>
    public static string CreateInstance(string pExpertsFolder)
    {
      # region Создание папки эксперта и файла эксперта 
      string ExpertFolderName = Guid.NewGuid().ToString().ToUpper();
      System.IO.Directory.CreateDirectory(pExpertsFolder + "/" + ExpertFolderName);
      // The constructor already writes DATA.xml through Check when it is absent, and Init then
      // rewrites it with the same empty defaults; the object itself is not kept.
      new TMeasurementExpert(pExpertsFolder + "/" + ExpertFolderName).Init();
      #endregion
      return ExpertFolderName;    
    }
    #endregion 
    #region Создание НУЛЕВОГО эксперта для обработки COM порта
    public const string ComputerExpertID = "COMPUTER";
    #endregion 
    #region Уничтожение экземпляра 
    /// <summary>
    /// Deletes the folder recursively, including DATA.xml and anything else stored in it.
    /// </summary>
    public static void DestroyInstance(string pExpertFolder)
    {
        System.IO.Directory.Delete(pExpertFolder,true);
    }
    #endregion 
    #region Проверка существования карточки указанного эксперта
    public static bool IsExists(string pExpertFolder)
    {
     return System.IO.Directory.Exists(pExpertFolder);
    }
    #endregion 
    #region Поля 

    /// <summary>
    /// Папка Эксперта
    /// </summary>
    public string ExpertFolder = "";

    /// <summary>
    /// Код эксперта
    /// </summary>
    public string FID = "";

    /// <summary>
    /// Файл эксперта
    /// </summary>
    public static string ExpertFileName = "DATA.xml";
    public string ExpertFile;

    /// <summary>
    /// Loaded once in the constructor; getters read only this copy, so changes made to the file by
    /// other code after loading are not seen.
    /// </summary>
    private XmlDocument XmlDoc = null;

    #endregion

    #region Создание объекта
    public TMeasurementExpert(string pExpertFolder)
    {
        ExpertFolder = pExpertFolder;
        // FID is the last path segment, so the folder name is the expert's ID.
        FID = System.IO.Path.GetFileName(ExpertFolder);

        // Paths are joined with "/", so ExpertFolder should not end with a separator.
        ExpertFile = ExpertFolder + "/" + ExpertFileName;

        // Check must run before Load, because Load throws when the file is missing.
        Check();
        
        XmlDoc = new XmlDocument();
        XmlDoc.Load(ExpertFile);
    }
    #endregion 
    #region Освобождение ресурсов 
    public void Dispose()
    {    
    }
    #endregion 

    #region Проверка файла эксперта
    private void Check()
    {
        if (! Utils.File.Exists(ExpertFile)) Init();
    }
    #endregion 
    #region Инициализация файла эксперта 
    /// <summary>
    /// Writes every element the typed properties expect, all empty except Role and flStandby, which
    /// get "0". No State element is written. The writer is closed in finally so the file is
    /// released even if a write fails.
    /// </summary>
    private void Init()
    {
        XmlTextWriter TempWriter = new XmlTextWriter(ExpertFile,System.Text.Encoding.UTF8);
        try
        {
            TempWriter.WriteStartDocument();
            TempWriter.WriteStartElement("ROOT");
            TempWriter.WriteStartElement("Name");
            TempWriter.WriteString("");
            TempWriter.WriteEndElement();
            TempWriter.WriteStartElement("Password");
            TempWriter.WriteString("");
            TempWriter.WriteEndElement();
            TempWriter.WriteStartElement("TextDescription");
            TempWriter.WriteString("");
            TempWriter.WriteEndElement();
            TempWriter.WriteStartElement("Zone");
            TempWriter.WriteString("");
            TempWriter.WriteEndElement();
            TempWriter.WriteStartElement("PhoneNumber");
            TempWriter.WriteString("");
            TempWriter.WriteEndElement();
            TempWriter.WriteStartElement("Role");
            TempWriter.WriteString(((int)0).ToString());
            TempWriter.WriteEndElement();
            TempWriter.WriteStartElement("CryptoContainer");
            TempWriter.WriteString("");
            TempWriter.WriteEndElement();
            TempWriter.WriteStartElement("flStandby");
            TempWriter.WriteString("0");
            TempWriter.WriteEndElement();
            TempWriter.WriteEndElement();
            TempWriter.WriteEndDocument();
        }
        finally
        {
            TempWriter.Close();
        }        
    }
    #endregion 

    #region ID       
    public string ID
    {
      get
      {
        return FID;
      }
      // Renames the folder to a sibling with the new name. If Directory.Move throws, for example
      // when the target already exists, none of the fields change, because they are assigned only
      // after the move succeeds.
      set
      {
        string NewExpertFolder = System.IO.Path.GetDirectoryName(ExpertFolder) + "/" + value;
        System.IO.Directory.Move(ExpertFolder,NewExpertFolder);
        ExpertFolder = NewExpertFolder;
        // ExpertFile must follow the move so later saves go to the renamed folder; XmlDoc stays
        // loaded and is not re-read.
        ExpertFile = ExpertFolder + "/" + ExpertFileName;
        FID = value;
      }       
    }
    #endregion 
    #region Name       
    public string Name
    {
      get
      {
        // Name, Password, TextDescription and Zone assume their element exists. Unlike the
        // properties below, they have no null check.
        return XmlDoc.DocumentElement.SelectSingleNode("Name").InnerText;
      }
      set
      {
        XmlDoc.DocumentElement.SelectSingleNode("Name").InnerText = value;
        XmlDoc.Save(ExpertFile);
      }       
    }
    #endregion 
    #region Password       
    public string Password
    {
      get
      {
        return XmlDoc.DocumentElement.SelectSingleNode("Password").InnerText;
      }
      set
      {
        XmlDoc.DocumentElement.SelectSingleNode("Password").InnerText = value;
        XmlDoc.Save(ExpertFile);
      }       
    }
    #endregion 
    #region TextDescription       
    public string TextDescription
    {
      get
      {
        return XmlDoc.DocumentElement.SelectSingleNode("TextDescription").InnerText;
      }
      set
      {
        XmlDoc.DocumentElement.SelectSingleNode("TextDescription").InnerText = value;
        XmlDoc.Save(ExpertFile);
      }       
    }
    #endregion 
    #region Zone       
    public string Zone
    {
      get
      {
        return XmlDoc.DocumentElement.SelectSingleNode("Zone").InnerText;
      }
      set
      {
        XmlDoc.DocumentElement.SelectSingleNode("Zone").InnerText = value;
        XmlDoc.Save(ExpertFile);
      }       
    }
    #endregion 
    #region PhoneNumber       
    public string PhoneNumber
    {
      get
      {
        // Cards that lack this element read as "", and the setter then does nothing instead of
        // adding the element.
        XmlNode Node = XmlDoc.DocumentElement.SelectSingleNode("PhoneNumber");
        if(Node == null) return "";
        return Node.InnerText;
      }
      set
      {
        XmlNode Node = XmlDoc.DocumentElement.SelectSingleNode("PhoneNumber");
        if(Node == null) return;
        Node.InnerText = value;
        XmlDoc.Save(ExpertFile);
      }       
    }
    #endregion 
    #region Role       
    public TMeasurementExpertRole Role
    {
      get
      {
        XmlNode Node = XmlDoc.DocumentElement.SelectSingleNode("Role");
        if(Node == null) return TMeasurementExpertRole.Expert;
        // Convert.ToInt32 throws a FormatException if the text is empty or not numeric. A missing
        // element yields Expert rather than the 0 that Init writes.
        return (TMeasurementExpertRole)Convert.ToInt32(Node.InnerText);
      }
      set
      {
        XmlNode Node = XmlDoc.DocumentElement.SelectSingleNode("Role");
        if(Node == null) return;
       
        Node.InnerText = ((int)value).ToString();
        XmlDoc.Save(ExpertFile);
      }
    }
    #endregion 
    #region CryptoContainer       
    public string CryptoContainer
    {
      get
      {
        XmlNode Node = XmlDoc.DocumentElement.SelectSingleNode("CryptoContainer");
        if(Node == null) return "";
        return Node.InnerText;
      }
      set
      {
        XmlNode Node = XmlDoc.DocumentElement.SelectSingleNode("CryptoContainer");
        if(Node == null) return;
        Node.InnerText = value;
        XmlDoc.Save(ExpertFile);
      }       
    }
    #endregion 
    #region flStandby       
    public bool flStandby
    {
      get
      {
        XmlNode Node = XmlDoc.DocumentElement.SelectSingleNode("flStandby");
        if(Node == null) return false;
        // Any text other than exactly "0", an empty string included, reads as true.
        return Node.InnerText != "0";
      }
      set
      {
        XmlNode Node = XmlDoc.DocumentElement.SelectSingleNode("flStandby");
        // Only this setter adds its element when it is missing, so older cards gain flStandby on
        // their first write.
        if(Node == null)
        {
           Node = XmlDoc.CreateElement("","flStandby","");
           Node.InnerText = "0";
           XmlDoc.DocumentElement.AppendChild(Node);
        }
        // Stored as "1" or "0", matching the getter's test against "0".
        string S = "0";
        if (value) S = "1";
        Node.InnerText = S;
        XmlDoc.Save(ExpertFile);
      }       
    }
    #endregion  
    #region State
    /// <summary>
    /// Состояние эксперта: меньше нуля - неактивен
    /// </summary>
    public int State
    {
      get
      {
        // Read-only and never written by Init, so it is 0 unless the element was added to the file
        // by other means.
        XmlNode Node = XmlDoc.DocumentElement.SelectSingleNode("State");
        if(Node == null) return 0;
        return Convert.ToInt32(Node.InnerText);
      }
    }
    #endregion
    #region Дополнительные поля 
    public string GetProperty(string PropertyName)
    {
      // PropertyName is used as an XPath expression relative to ROOT. A missing node gives null,
      // while an empty element gives "", so callers can tell the two apart.
      XmlNode Node = XmlDoc.DocumentElement.SelectSingleNode(PropertyName);
      if(Node == null) return null;
      return Node.InnerText;
    }
    public void SetProperty(string PropertyName,string Value)
    {
      XmlNode Node = XmlDoc.DocumentElement.SelectSingleNode(PropertyName);
      // A missing element is silently ignored. Nothing is created or saved, so only elements
      // already in the file can be set.
      if(Node == null) return;
      Node.InnerText = Value;
      XmlDoc.Save(ExpertFile);
    }
    #endregion 
  }
}
