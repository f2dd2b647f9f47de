/*
 * Saves and loads one job's list of Items as indented JSON in a file whose path is fixed from the
 * job id at construction. Errors are not thrown: they are written to the console, and Load then
 * returns an empty list.
 */
using CommonAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace LocalOprations
{
    public class EntireUsersMappingService
    {
        private readonly string _path;
        private string m_JobId = "";

        public EntireUsersMappingService(string JobId)
        {
            m_JobId = JobId;
            _path = CommonAPI.PathHelper.GetEntireUsersMappingPath(m_JobId);
        }

        public void Save(List<Items> data)
        {
            try
            {
                string json =
                    JsonConvert.SerializeObject(data, Formatting.Indented);

                File.WriteAllText(_path, json);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error writing file: " + ex.Message);
            }
        }

        public List<Items> Load()
        {
            try
            {
                if (!File.Exists(_path))
                {
                    // The missing file is created holding an empty JSON array, so later loads read
                    // it instead of taking this branch.
                    var empty = new List<Items>();
                    Save(empty); 
                    return empty;
                }

                string json = File.ReadAllText(_path);

                // A blank file yields an empty list without calling the deserializer.
                if (string.IsNullOrWhiteSpace(json))
                    return new List<Items>();

                return JsonConvert
                    .DeserializeObject<List<Items>>(json);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading file: " + ex.Message);
                return new List<Items>();
            }
        }
    }
}
