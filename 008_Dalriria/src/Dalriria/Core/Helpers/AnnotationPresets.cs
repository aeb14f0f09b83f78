/*
 * Keeps a list of named annotation presets in a JSON file in the temp cache folder, and lets
 * callers read, insert, update, delete and look up presets by name. Every change reads the whole
 * list from disk, changes it in memory and writes the whole list back, indented, through
 * SavePresets, so nothing is held between calls. Each method catches its own errors and prints
 * them to the console instead of throwing them to callers.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// One preset as stored in the JSON array; no attributes rename the properties, so their names
    /// are the JSON keys.
    /// </summary>
    public class AnnotationPreset
    {
        public string PresetName { get; set; }

        public string BackgroundImage { get; set; }
        public string BackgroundColor { get; set; }
        public int Padding { get; set; }
        public int Inset { get; set; }
        public bool AutoBalance { get; set; }
        public int CornerRadius { get; set; }
        public int Shadow { get; set; }
        public string Alignment { get; set; }
        public string Ratio { get; set; }
        public bool Watermark { get; set; }
        public string WatermarkText { get; set; }
    }

    public class AnnotationPresets
    {
        public static readonly string Filename = "AnnotationPresets.json";
        /// <summary>
        /// Computed once, when the class is first used, from the temp cache folder.
        /// </summary>
        public static readonly string FilePath = Path.Combine(JSPaths.GetTempCacheFolder(), Filename);


        /// <summary>
        /// Yields an empty list when the file is missing, holds JSON null, or cannot be read or
        /// parsed, so callers always get a non-null list.
        /// </summary>
        public static List<AnnotationPreset> ReadPresets()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    string json = File.ReadAllText(FilePath);
                    return JsonConvert.DeserializeObject<List<AnnotationPreset>>(json) ?? new List<AnnotationPreset>();
                }
                return new List<AnnotationPreset>();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error reading presets: {ex.Message}");
                return new List<AnnotationPreset>();
            }
        }

        /// <summary>
        /// Appends without checking for an existing name, so duplicates can be stored, and name
        /// lookups then see only the first. If reading failed, the empty list from ReadPresets is
        /// what gets saved along with the new preset.
        /// </summary>
        public static void InsertPreset(AnnotationPreset newPreset)
        {
            try
            {
                var presets = ReadPresets();
                presets.Add(newPreset);
                SavePresets(presets);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error inserting preset: {ex.Message}");
            }
        }

        /// <summary>
        /// Changes only the first preset whose name matches under case-sensitive ordinal string
        /// equality. The stored name is kept, since PresetName is not copied from updatedPreset.
        /// </summary>
        public static void UpdatePreset(string presetName, AnnotationPreset updatedPreset)
        {
            try
            {
                var presets = ReadPresets();
                var preset = presets.Find(p => p.PresetName == presetName);

                if (preset != null)
                {
                    preset.BackgroundImage = updatedPreset.BackgroundImage;
                    preset.BackgroundColor = updatedPreset.BackgroundColor;
                    preset.Padding = updatedPreset.Padding;
                    preset.Inset = updatedPreset.Inset;
                    preset.AutoBalance = updatedPreset.AutoBalance;
                    preset.CornerRadius = updatedPreset.CornerRadius;
                    preset.Shadow = updatedPreset.Shadow;
                    preset.Alignment = updatedPreset.Alignment;
                    preset.Ratio = updatedPreset.Ratio;
                    preset.Watermark = updatedPreset.Watermark;
                    preset.WatermarkText = updatedPreset.WatermarkText;

                    SavePresets(presets);
                }
                else
                {
                    Console.WriteLine($"Preset with PresetName '{presetName}' not found.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error updating preset: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes only the first entry with a matching name; nothing is written when no entry
        /// matches.
        /// </summary>
        public static void DeletePreset(string presetName)
        {
            try
            {
                var presets = ReadPresets();
                var preset = presets.Find(p => p.PresetName == presetName);

                if (preset != null)
                {
                    presets.Remove(preset);
                    SavePresets(presets);
                }
                else
                {
                    Console.WriteLine($"Preset with PresetName '{presetName}' not found.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting preset: {ex.Message}");
            }
        }

        /// <summary>
        /// Overwrites the whole file. Write errors are printed here and never reach the caller's
        /// catch.
        /// </summary>
        private static void SavePresets(List<AnnotationPreset> presets)
        {
            try
            {
                string json = JsonConvert.SerializeObject(presets, Formatting.Indented);
                File.WriteAllText(FilePath, json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving presets: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null when no name matches, including when the list is empty.
        /// </summary>
        public static AnnotationPreset GetPreset(string presetName)
        {
            try
            {
                var presets = ReadPresets();
                return presets.Find(p => p.PresetName == presetName);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error finding preset: {ex.Message}");
                return null;
            }
        }
    }
}
