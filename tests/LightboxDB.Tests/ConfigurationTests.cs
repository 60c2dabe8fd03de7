/*
 * Tests how ConfigurationHelper finds the rules file from a Revit.ini written to a temporary
 * folder, resetting the helper's singleton by reflection before each read.
 */
using System;
using System.IO;
using System.Reflection;
using Autodesk.LightboxDB;
using Xunit;

namespace LightboxDB.Tests
{
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temporary folder, deleted with its contents in Dispose.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("lightbox-config").FullName;

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>A fresh helper (Initialize runs once per process) reading a Revit.ini of these lines.</summary>
        private ConfigurationHelper Initialize(params string[] iniLines)
        {
            // Clearing the private static instance makes Instance build a new helper, so one
            // test's settings cannot leak into the next.
            typeof(ConfigurationHelper).GetField("_Instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            File.WriteAllLines(Path.Combine(_folder, "Revit.ini"), iniLines);
            ConfigurationHelper config = ConfigurationHelper.Instance;
            // AppPath is set before Initialize so that this folder's Revit.ini is the one read.
            config.AppPath = _folder;
            config.Initialize();
            return config;
        }

        [Fact]
        public void RulesFileLocationComesFromRevitIni()
        {
            File.WriteAllText(Path.Combine(_folder, "rules.xml"), "<rules/>");

            // Only keys under the Lightbox section count: other.xml under Other is ignored, the
            // lowercase key is still matched, and spaces around the equals sign are trimmed.
            ConfigurationHelper config = Initialize("[Other]", "RulesFileName=other.xml", "[Lightbox]", "RulesFilePath = " + _folder, "rulesfilename=rules.xml");

            Assert.Equal(_folder, config.RuleXmlFilePath);
            Assert.Equal("rules.xml", config.RuleXmlFileName);
        }

        [Fact]
        public void RulesFileFallsBackWhenTheIniNamesNoExistingFile()
        {
            // The named file does not exist, so the helper falls back to the assembly's folder and
            // LightBoxRulesData.xml.
            ConfigurationHelper config = Initialize("[Lightbox]", "RulesFilePath=" + _folder, "RulesFileName=missing.xml");

            Assert.Equal(Path.GetDirectoryName(typeof(ConfigurationHelper).Assembly.Location), config.RuleXmlFilePath);
            Assert.Equal("LightBoxRulesData.xml", config.RuleXmlFileName);
        }
    }
}
