/*
 * Keeps the window's place, size, state, snap setting and recent files between runs as XML in a
 * per-user local folder. Load deserializes the file and falls back to a new object with the field
 * defaults when the file is missing or unreadable. Save creates the folder, then overwrites the
 * file with the public fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Elsavex.Application
{
    // What the window keeps between runs, as XML beside the crash marker of WindowOnLoaded.
    public class ApplicationSettings
    {
        /// <summary>
        /// These defaults apply when there is no file; XmlSerializer builds the object first, so a
        /// field the file lacks keeps its default.
        /// </summary>
        public double WindowTop = 100;
        public double WindowLeft = 100;
        public double WindowWidth = 1100;
        public double WindowHeight = 750;
        /// <summary>
        /// Stored as a number; the default 0 matches WindowState.Normal.
        /// </summary>
        public int WindowState;
        public bool SnapEnabled = true;
        public string ProgramVersion = "";
        public List<string> recentFiles = new List<string>();

        public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SynthEdit");

        private static string FilePath => Path.Combine(Folder, "settings.xml");

        public static ApplicationSettings Load()
        {
            // A missing file or folder throws an IOException subclass, and malformed XML makes
            // Deserialize throw InvalidOperationException; other exceptions still propagate.
            try
            {
                using (var file = File.OpenRead(FilePath))
                {
                    return (ApplicationSettings)new XmlSerializer(typeof(ApplicationSettings)).Deserialize(file);
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException)
            {
                // None saved yet, or not readable: start from the defaults.
                return new ApplicationSettings();
            }
        }

        public void Save()
        {
            // File.Create fails when the folder is absent, so the folder is made first;
            // CreateDirectory does nothing if it exists.
            Directory.CreateDirectory(Folder);
            using (var file = File.Create(FilePath))
            {
                new XmlSerializer(typeof(ApplicationSettings)).Serialize(file, this);
            }
        }
    }
}
