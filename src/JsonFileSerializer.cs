using Newtonsoft.Json;
using System;
using System.IO;

namespace TelneDex
{

    /// <summary>
    /// The JsonFileSerializer class is a static class that provides methods for serializing and deserializing objects to and from JSON files.
    /// </summary>
    /// <typeparam name="T">The type of object to be serialized or deserialized.</typeparam>
	public static class JsonFileSerializer<T>
	{

        /// <summary>
        /// Serializes the specified object to a JSON file.
        /// </summary>
        /// <param name="obj">The object to be serialized.</param>
        /// <param name="filePath">The path of the JSON file to which the object will be serialized.</param>
        /// <exception cref="System.Exception">Thrown when an error occurs during serialization.</exception>
        public static void SerializeToFile(T obj, string filePath)
        {
            try
            {
                // Indented formatting keeps the file readable and editable by hand; a null obj is
                // written as null.
                string jsonString = JsonConvert.SerializeObject(obj, Formatting.Indented);
                // StreamWriter creates the file or overwrites it completely, writing UTF-8 without
                // a byte order mark; the using block flushes and closes it before returning.
                using (StreamWriter streamWriter = new StreamWriter(filePath))
                {
                    streamWriter.Write(jsonString);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error serializing object to JSON file: " + ex.Message);
                // The original exception stays as InnerException, so callers can still inspect the
                // underlying IO or JSON error; any failure, including a null or empty path,
                // surfaces as a plain Exception.
                throw new Exception("Error serializing object to JSON file: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Deserializes an object from a JSON file.
        /// </summary>
        /// <param name="filePath">The path of the JSON file to deserialize from.</param>
        /// <returns>The deserialized object.</returns>
        /// <exception cref="System.Exception">Thrown when an error occurs during deserialization.</exception>
        public static T DeserializeFromFile(string filePath)
        {
            try
            {
                string jsonString;
                using (StreamReader streamReader = new StreamReader(filePath))
                {
                    jsonString = streamReader.ReadToEnd();
                }
                // If the file is empty or contains only the JSON literal null, this returns
                // default(T), which is null for reference types, rather than throwing.
                return JsonConvert.DeserializeObject<T>(jsonString);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error deserializing object from JSON file: " + ex.Message);
                throw new Exception("Error deserializing object from JSON file: " + ex.Message, ex);
            }
        }
    }
}
