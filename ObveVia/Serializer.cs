/*
 * Writes one object graph to a file with BinaryFormatter, replacing any existing file, and reads
 * it back.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace ObveVia
{
    class Serializer
    {
        /// <summary>
        /// A readable file whose content fails to deserialize yields null; a missing file still
        /// throws from the FileStream constructor.
        /// </summary>
        public static object Deserialize(string filename)
        {
            FileStream inFile = new FileStream(filename, FileMode.Open, FileAccess.Read);
            BinaryFormatter sfFormatter = new BinaryFormatter();
            object obj = null;
            try
            {
                obj = sfFormatter.Deserialize(inFile);
            }
            catch (System.Runtime.Serialization.SerializationException)
            {

            }
            inFile.Close();
            return obj;
        }

        public static void Serialize(string filename, object instance)
        {
            FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
            BinaryFormatter sfFormatter = new BinaryFormatter();
            sfFormatter.Serialize(fs, instance);
            fs.Close();
        }
    }
}
