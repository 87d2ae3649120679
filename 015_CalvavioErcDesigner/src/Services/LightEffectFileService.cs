/*
 * Reads, validates and writes light-pattern files as indented JSON with a fixed extension. Load
 * and ValidateImport share one parse-and-validate path. EnsurePlayable runs the same validator
 * with its second argument set to true. Save writes through a temporary file and handles renaming
 * an existing pattern.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calvavio.ErcBasics.LightEffects;

namespace Calvavio.ErcDesigner.Services
{
    internal static partial class LightEffectFileService
    {
        public const string Extension = ".rxeffect";
        public const string FileFilter = "Calvavio Light Pattern (*.rxeffect)|*.rxeffect";
        /// <summary>
        /// Disallow makes deserialization throw on any property the definition lacks, so a foreign
        /// file is rejected rather than partly read. Property names match regardless of case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
        };
        public static LightEffectDefinition Load(string filePath)
        {
            string json = File.ReadAllText(filePath);
            var effect = JsonSerializer.Deserialize<LightEffectDefinition>(json, JsonOptions);

            // A file holding only the JSON literal null deserializes to null and ends here.
            if (effect == null)
            {
                throw new InvalidDataException("The file does not contain a Light Pattern definition.");
            }

            // A missing description becomes empty before validation runs.
            effect.Description ??= string.Empty;
            LightEffectValidator.EnsureValid(effect, false, 600);
            return effect;
        }

        public static void EnsurePlayable(LightEffectDefinition effect)
        {
            LightEffectValidator.EnsureValid(effect, true, 600);
        }

        public static string Save(string directoryPath, string? originalFileName, string effectName, LightEffectDefinition effect)
        {
            string normalizedName = NormalizeEffectName(effectName);
            string fileName = normalizedName + Extension;
            string targetPath = Path.Combine(directoryPath, fileName);
            string? originalPath = string.IsNullOrWhiteSpace(originalFileName) ? null : Path.Combine(directoryPath, originalFileName);

            // A clash is only an error when the target is another pattern. Saving under the
            // original name, even with different casing, overwrites it.
            if (File.Exists(targetPath) && !string.Equals(targetPath, originalPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException($"A Light Pattern named '{normalizedName}' already exists.");
            }

            Directory.CreateDirectory(directoryPath);

            // The JSON is written to a temporary file and moved over the target, so a failed write
            // never leaves a half-written file under the real name. DirectoryHandler ignores the
            // .tmp name.
            string tempPath = targetPath + ".tmp";
            try
            {
                File.WriteAllText(tempPath, JsonSerializer.Serialize(effect, JsonOptions));
                File.Move(tempPath, targetPath, true);

                // Example: editing Old.rxeffect under the name Strobe writes Strobe.rxeffect and
                // then deletes Old.rxeffect, so a rename leaves one file.
                if (originalPath != null && !string.Equals(originalPath, targetPath, StringComparison.OrdinalIgnoreCase) && File.Exists(originalPath))
                {
                    File.Delete(originalPath);
                }
            }
            finally
            {
                // The temporary file is only left behind when the write or move threw.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }

            return fileName;
        }

        public static void ValidateImport(string filePath)
        {
            if (!string.Equals(Path.GetExtension(filePath), Extension, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Light Pattern files must use the .rxeffect extension.");
            }

            // Runs the full load so a bad file throws here; the loaded definition is discarded.
            Load(filePath);
        }

        /// <summary>
        /// The trimmed name, which becomes the file name; a name a file cannot carry is refused.
        /// </summary>
        private static string NormalizeEffectName(string effectName)
        {
            string name = effectName?.Trim() ?? string.Empty;
            if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException("A Light Pattern name must be a valid file name.", nameof(effectName));
            }

            return name;
        }

        public static string GetEffectName(string fileName) => Path.GetFileNameWithoutExtension(fileName);
    }
}
