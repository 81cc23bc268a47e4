/*
 * Saves and loads ALDLMSettings as Settings.xml in a folder taken from an assembly's location. If
 * CurrentFolder is still empty when a save or load runs, it is filled from the calling assembly;
 * callers may set it beforehand with either helper. Both methods report errors through Status,
 * ErrMsg and the event log instead of throwing.
 */
using System;
using System.Linq;

using System.Xml.Serialization;
using System.IO;

using System.Reflection;

namespace AlnoVex.Common
{
    public class SettingsManager
    {
        /// <summary>
        /// An empty string means the folder is not set yet, and SaveSettings and LoadSettings test
        /// for exactly "".
        /// </summary>
        public  string CurrentFolder = "";

    	/// <summary>
    	/// Sets current folder
    	/// </summary>
    	public  void  SetCurrentFolderForApplication()
        {
            // Uses the directory of the assembly that contains this class.
            CurrentFolder=Assembly.GetExecutingAssembly().Location;
            CurrentFolder=Path.GetDirectoryName(CurrentFolder);
        }

    	/// <summary>
    	/// Sets current folder when called from service
    	/// </summary>
    	public  void  SetCurrentFolderForService()
        {
            // Uses the assembly of the method that called this one, not necessarily the assembly
            // that contains this class.
            CurrentFolder = Assembly.GetCallingAssembly().Location;
            CurrentFolder = Path.GetDirectoryName(CurrentFolder);
        }

    	/// <summary>
    	/// serializes the settings to xml file
    	/// </summary>
    	/// <param name="settings"></param>
    	/// <param name="Status"></param>
    	/// <param name="ErrMsg"></param>
    	public  void  SaveSettings(ALDLMSettings settings, out int Status, out string ErrMsg)
    	{
    		Status = 0; ErrMsg = "";
    		if (CurrentFolder == "") 
    		  	SetCurrentFolderForService();
    		// The file name is fixed. For example, folder D:\Srv gives D:\Srv\Settings.xml.
    		string SampleFile = CurrentFolder + "\\Settings.xml";

    		
    		XmlSerializer serializer = new XmlSerializer (typeof(ALDLMSettings));
    		StreamWriter writer = null;
    		try 
    		{
    			writer = new StreamWriter (SampleFile);
    			serializer.Serialize (writer, settings);
    			// This Close flushes the XML. The second Close in the finally block then does
    			// nothing.
    			writer.Close ();
    		
    		} 
    		catch (Exception exc) 
    		{
    			string msg=string.Format("Exception saving License Manager settings to file {0} : {1}", SampleFile, exc.ToString());
    			AlnoVex.Helpers.AppEventLogger.LogEvent("CYSATIXLicenseServer",msg,System.Diagnostics.EventLogEntryType.Error);
    			// If the exception happens during Serialize, the file may be left partly written.
    			// Status -1 and ErrMsg carry the same message that was logged.
    			Status=-1;
    			ErrMsg=msg;
    			
    		} 
    		finally 
    		{
    			if (writer != null)
    				writer.Close ();
    		}
    		return ;
    	}

    	/// <summary>
    	/// deserializes the settings from xml file
    	/// </summary>
    	/// <param name="Status"></param>
    	/// <param name="ErrMsg"></param>
    	public  ALDLMSettings  LoadSettings(out int Status, out string ErrMsg)
    	{
    		Status = 0; ErrMsg = "";
    		if (CurrentFolder == "") 
    		  	SetCurrentFolderForService();
    		string SampleFile = CurrentFolder + "\\Settings.xml";

    		ALDLMSettings settings = null;
    		XmlSerializer serializer = new XmlSerializer (typeof(ALDLMSettings));
    		StreamReader reader = null;
    		try 
    		{
    			reader = new StreamReader (SampleFile);
    			settings = (ALDLMSettings)serializer.Deserialize (reader);
    			reader.Close ();
    		
    		} 
    		catch (Exception exc) 
    		{
    			string msg=string.Format("Exception loading License Manager settings from file {0} : {1}", SampleFile, exc.ToString());
    			AlnoVex.Helpers.AppEventLogger.LogEvent("CYSATIXLicenseServer",msg,System.Diagnostics.EventLogEntryType.Error);
    			Status=-1;
    			ErrMsg=msg;
    			// Any read or parse failure, including a missing file, returns default settings
    			// rather than null. Callers can use the result without a null check, and only
    			// Status shows that it is a fallback.
    			settings = new ALDLMSettings();
    		} 
    		finally 
    		{
    			if (reader != null)
    				reader.Close ();
    		}
    		return settings;
    	}

    }
}
