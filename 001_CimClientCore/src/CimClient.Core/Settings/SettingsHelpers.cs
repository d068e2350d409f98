using CimClient.Core.Settings.Notification;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace CimClient.Core.Settings;

public class SettingsHelpers
{
    /// <summary>
    /// Sets a value at a colon-separated path such as "Logging:LogLevel:Default", creating the
    /// file, its directory and intermediate objects if needed. An empty file path is ignored. Any
    /// exception is written to the console and swallowed, so callers get no failure signal.
    /// </summary>
    public static void AddOrUpdateAppSetting<T>(string sectionPathKey, T value, string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return;

        try
        {
            // A new file is seeded with "{}" so the read below gives an empty object to fill.
            if (!File.Exists(filePath))
            {
                var path = Path.GetDirectoryName(filePath);
                if (path != null) Directory.CreateDirectory(path);

                using (var sw = File.AppendText(filePath))
                {
                    sw.WriteLine("{}");
                }
            }

            var json = File.ReadAllText(filePath);
            dynamic jsonObj = JsonConvert.DeserializeObject(json);
            // An empty or whitespace file deserializes to null, and in that case nothing is
            // written back.
            if (jsonObj == null)
                return;

            SetValueRecursively(sectionPathKey, jsonObj, value);

            string output = JsonConvert.SerializeObject(jsonObj, Formatting.Indented);
            File.WriteAllText(filePath, output);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error writing app settings | " + ex.Message);
        }
    }

    /// <summary>
    /// Splits only at the first colon: "a:b:c" becomes "a" and "b:c", so each call descends one
    /// level.
    /// </summary>
    static void SetValueRecursively<T>(string sectionPathKey, dynamic jsonObj, T value)
    {
        // split the string at the first ":" character
        var remainingSections = sectionPathKey.Split(":", 2);

        var currentSection = remainingSections[0];
        if (remainingSections.Length > 1)
        {
            // continue with the procress, moving down the tree
            var nextSection = remainingSections[1];
            // Missing intermediate sections are created as empty objects before descending into
            // them.
            if (jsonObj[currentSection] == null) jsonObj[currentSection] = new JObject();
            SetValueRecursively(nextSection, jsonObj[currentSection], value);
        }
        else
        {
            // we've got to the end of the tree, set the value
            if (value is JObject)
            {
                // if we are trying to set a JObject then insert the object and not as a string
                jsonObj[currentSection] = value;
            }
            else
            {
                // otherwise serialize the value and insert it as a json token (an object or a plain value)
                jsonObj[currentSection] = JsonConvert.DeserializeObject<JToken>(JsonConvert.SerializeObject(value));
            }
        }
    }
}
