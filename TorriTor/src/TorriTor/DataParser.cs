/*
 * Turns lines of "key = value" text into a dictionary, which is then read by exact key. DataParser
 * fills the table once in its constructor and never changes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorriTor
{
    internal class DataParser
    {
        private readonly Dictionary<string, string> myDataDictionary = new Dictionary<string, string>();

        /// <summary>
        /// Lines without the separator are skipped. For "Main FWV = 1.2.3", the key is "Main FWV"
        /// and the value is "1.2.3". Only the first two pieces are kept, so "a = b = c" stores "b".
        /// A repeated key makes Add throw, which comes out as a KeyNotFoundException that names the
        /// line.
        /// </summary>
        internal DataParser(List<string> data, string splitString = " = ")
        {
            if (splitString is null)
            {
                splitString = " = ";
            }

            foreach (string dataLine in data)
            {
                if (dataLine.Contains(splitString))
                {
                    try
                    {
                        myDataDictionary.Add(dataLine.Split(new string[] { splitString }, StringSplitOptions.None)[0], dataLine.Split(new string[] { splitString }, StringSplitOptions.None)[1]);
                    }
                    catch (Exception ex)
                    {
                        throw new KeyNotFoundException("Parsing error. Incorrect data format." + System.Environment.NewLine + dataLine + System.Environment.NewLine + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a missing key, so callers cannot tell a missing key from a null value.
        /// </summary>
        internal string GetDataFromKey(string key)
        {
            try
            {
                if (myDataDictionary.ContainsKey(key))
                {

                    myDataDictionary.TryGetValue(key, out string data);

                    return data;
                }

                return null;
            }
            catch 
            {
                return null;
            }
        }

        internal bool ContainsKey(string key)
        {
            return myDataDictionary.ContainsKey(key);
        }
    }
}
