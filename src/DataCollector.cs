using System;
using System.IO;
using System.Xml.Serialization;

namespace Connexus
{
    /// <summary>
    /// Named settings and counters, kept between runs in the user's data folder. A name that was
    /// never set reads as false or 0.
    /// </summary>
    public class DataCollector
    {
        static DataCollector Self = null;

        SerializableDictionary<string, int> Values = new SerializableDictionary<string, int>();

        DataCollector()
        {
            ResetData();
        }

        public static DataCollector Get()
        {
            if (Self == null)
                Self = new DataCollector();
            return Self;
        }

        public static string SavePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolderOption.DoNotVerify), "Connexus", "SaveData.xml");
            }
        }

        /// <summary>
        /// Starts from the defaults and lays the saved values, if there are any, over them.
        /// </summary>
        public void LoadContent()
        {
            ResetData();
            if (!File.Exists(SavePath))
                return;

            XmlSerializer serializer = new XmlSerializer(typeof(SerializableDictionary<string, int>));
            using (FileStream stream = File.OpenRead(SavePath))
            {
                SerializableDictionary<string, int> saved = (SerializableDictionary<string, int>)serializer.Deserialize(stream);
                foreach (string name in saved.Keys)
                    Values[name] = saved[name];
            }
        }

        public void SaveData()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            XmlSerializer serializer = new XmlSerializer(typeof(SerializableDictionary<string, int>));
            using (FileStream stream = File.Create(SavePath))
            {
                serializer.Serialize(stream, Values);
            }
        }

        public void ResetData()
        {
            Values.Clear();
            SetValue("MusicOn", true);
            SetValue("SoundEnabled", true);
            SetValue("ImagesEnabled", true);
            SetValue("NumberOfRounds", 1);
            SetValue("EndCondition", 0);
            SetValue("ScoreLimit", 20);
            SetValue("EditPlayer", 1);
        }

        public int GetInt(string name)
        {
            int value;
            return Values.TryGetValue(name, out value) ? value : 0;
        }

        public bool GetBool(string name)
        {
            return GetInt(name) != 0;
        }

        public void SetValue(string name, int value)
        {
            Values[name] = value;
        }

        public void SetValue(string name, bool value)
        {
            Values[name] = value ? 1 : 0;
        }

        public void Increment(string name)
        {
            Values[name] = GetInt(name) + 1;
        }
    }
}
