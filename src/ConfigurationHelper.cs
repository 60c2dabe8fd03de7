/*
 * Reads two kinds of settings once per process: a model-changes page path from the host
 * executable's .config file, and the location of the rules XML from an INI file under AppPath. The
 * rules file falls back to a fixed name in the working directory, and then to the same name in
 * this assembly's directory. Initialize must run after AppPath is set, because it sets
 * _bInitialized whatever happened, so a later call does nothing. GetString reads the INI values
 * through the Win32 GetPrivateProfileString call.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Autodesk.LightboxDB
{
    public class ConfigurationHelper
    {
        /// <summary>
        /// Set by Initialize from AppPath. Until then GetString finds no file, since File.Exists
        /// returns false for null, so it yields "" and false.
        /// </summary>
        private string _revitIniFilePath;
        private const string _revitIni = @"Revit.ini";
        /// <summary>
        /// Buffer size handed to GetPrivateProfileString; a longer INI value is truncated to fit
        /// this buffer.
        /// </summary>
        private int stringBufferCapacity = 256;

        /// <summary>
        /// Stays empty unless the INI supplies a value or a fallback replaces it, in which case the
        /// fallback file name is used.
        /// </summary>
        string _rulesXMLFileName = "";
        string _rulesXMLFilePath = "";
        public string RuleXmlFileName { get { return _rulesXMLFileName; } }
        public string RuleXmlFilePath { get { return _rulesXMLFilePath; } }
        public string ModelChangesPagePath { get; internal set; }

        /// <summary>
        /// Created on the first read of Instance; the private constructor means every caller shares
        /// this one object.
        /// </summary>
        static ConfigurationHelper _Instance;
        public static ConfigurationHelper Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new ConfigurationHelper();
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Set at the end of Initialize even when AppPath was empty or a step failed, so Initialize
        /// only ever does its work once.
        /// </summary>
        private bool _bInitialized = false;
        private ConfigurationHelper()
        {
        }

        public string AppPath { get; set; }
        public Autodesk.Revit.ApplicationServices.ControlledApplication RvtApp { get; set; }

        public void Initialize()
        {
            if (!_bInitialized)
            {
                try
                {
                    // The config is looked up beside the running host process's main module, not
                    // this assembly; for example, X.exe gives X.exe.config.
                    string currentExeConfigFilePath = Process.GetCurrentProcess().MainModule.FileName + ".config";
                    ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap();
                    configFileMap.ExeConfigFilename = currentExeConfigFilePath;
                    Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);

                    // A missing key makes the indexer return null, and .Value then throws; the
                    // empty catch swallows that and leaves ModelChangesPagePath unset.
                    var tmpModelChangesPagePath = configuration.AppSettings.Settings["CloudModelChangesPagePath"].Value;
                    if (!String.IsNullOrEmpty(tmpModelChangesPagePath))
                    {
                        ModelChangesPagePath = tmpModelChangesPagePath;
                    }
                }
                catch (Exception)
                {
                }

                if (!string.IsNullOrEmpty(AppPath))
                {
                    try
                    {
                        _revitIniFilePath = Path.Combine(AppPath, _revitIni);

                        string rulesFilePath;
                        string rulesFileName;
                        
                        // INI values replace the current fields only when the key was read and is
                        // non-empty; otherwise the earlier values stay.
                        if (GetString("Lightbox", "RulesFilePath", out rulesFilePath))
                        {
                            if (!string.IsNullOrEmpty(rulesFilePath))
                            {
                                _rulesXMLFilePath = rulesFilePath;
                            }
                        }
                        if (GetString("Lightbox", "RulesFileName", out rulesFileName))
                        {
                            if (!string.IsNullOrEmpty(rulesFileName))
                            {
                                _rulesXMLFileName = rulesFileName;
                            }
                        }

                        // With empty path and name, Path.Combine gives "" and File.Exists is
                        // false, so the working-directory default is tried.
                        if (!File.Exists(Path.Combine(_rulesXMLFilePath, _rulesXMLFileName)))
                        {
                            _rulesXMLFilePath = Directory.GetCurrentDirectory();
                            _rulesXMLFileName = "LightBoxRulesData.xml";
                        }

                        // This last fallback is applied without checking that the file exists
                        // there, so the properties can still name a missing file.
                        if (!File.Exists(Path.Combine(_rulesXMLFilePath, _rulesXMLFileName)))
                        {
                            _rulesXMLFilePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                            _rulesXMLFileName = "LightBoxRulesData.xml";
                        }
                    }
                    catch (Exception ex)
                    {
                        // The fields keep whatever values they had when the exception was thrown.
                        Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn(ex.Message);
                    }
                }
                else
                {
                    Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn("Invalid path for configuration file!");
                }

                _bInitialized = true;
            }
        }

        [DllImport("kernel32", CharSet = CharSet.Auto)]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder result, int size, string fileName);

        /// <summary>
        /// Returns false and "" only when the INI file is absent. An absent key still returns true
        /// with "", because the null default reads back as an empty string, and the callers'
        /// IsNullOrEmpty checks then keep the previous values.
        /// </summary>
        private bool GetString(string section, string key, out string ret)
        {
            if (!File.Exists(_revitIniFilePath))
            {
                ret = "";
                return false;
            }

            var sb = new StringBuilder(stringBufferCapacity);
            // The returned character count is not used; the value is taken from sb.
            GetPrivateProfileString(section, key, null, sb, sb.Capacity, _revitIniFilePath);
            try
            {
                ret = sb.ToString();
            }
            catch (Exception)
            {
                ret = "";
                return false;
            }
            return true;
        }

    }
}
