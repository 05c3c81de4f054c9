/*
 * Stores a data set in guardian.dat and reads it back. The XML from GetXml goes through the
 * class's Encrypt with two fixed string arguments, and Decrypt with the same pair reverses it
 * before the XML is loaded into a fresh typed data set.
 */
using System.Data;
using System.IO;
using GuardianLocalServerSrvc;

namespace GuardianUpdateChecker
{
    // guardian.dat: the data set's XML, encrypted with this class's scheme.
    partial class AES256
    {
        private const string DataSetKey = "GuardianLocalServerSrvc";

        public static void EncryptDataSetNN(DataSet ds, string path)
        {
            File.WriteAllText(path, Encrypt(DataSetKey, "guardian.dat", ds.GetXml()));
        }

        public static GuardianDSNN DecryptDataSetNN(string path)
        {
            return ReadDataSet(new GuardianDSNN(), path);
        }

        public static GuardianDS DecryptDataSet(string path)
        {
            return ReadDataSet(new GuardianDS(), path);
        }

        private static T ReadDataSet<T>(T ds, string path) where T : DataSet
        {
            // IgnoreSchema fills the tables that the typed data set already built and drops XML
            // data that fits none of them. So the same file read as GuardianDS or GuardianDSNN
            // fills only the tables that type defines.
            ds.ReadXml(new StringReader(Decrypt(DataSetKey, "guardian.dat", File.ReadAllText(path))), XmlReadMode.IgnoreSchema);
            return ds;
        }
    }
}
