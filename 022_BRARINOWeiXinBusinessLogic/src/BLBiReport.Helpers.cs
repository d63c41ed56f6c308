/*
 * Adds two private helpers to the report business class: a check that treats a URL as existing
 * when a web request to it returns a response without throwing, and a nested field-settings entity
 * whose constructor fills in defaults.
 */
using System;
using System.Net;
using System.Web.Script.Serialization;
using System.IO;
using System.Security.Cryptography;
using Cloud.Public;
using BRARINO.WeiXin.DataAccess;
using Cloud.Public.Entity;
namespace BRARINO.WeiXin.BusinessLogic
{
    public partial class BLBiReport : BaseBusiness
    {
        /// <summary>
        /// Returns true only when GetResponse succeeds; any exception, such as a malformed URL or
        /// an HTTP error status, yields false.
        /// </summary>
        private bool RemoteFileExists(string fileUrl)
        {
            bool result = false;
            WebResponse response = null;
            try
            {
                WebRequest wr = WebRequest.Create(fileUrl);
                response = wr.GetResponse();
                result = response == null ? false : true;
            }
            catch (Exception)
            {
                result = false;
            }
            finally
            {
                // Closing in finally releases the connection whether or not the request succeeded;
                // response stays null when GetResponse threw.
                if (response != null)
                    response.Close();
            }
            return result;
        }

        private class FieldsEntity
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public int Width { get; set; }
            public string Field { get; set; }
            public bool Fixed { get; set; }
            public string SumType { get; set; }
            public bool Sort { get; set; }
            public string Sort_Name { get; set; }
            public bool Click { get; set; }
            public bool Edit { get; set; }
            public string Align { get; set; }
            public string Level { get; set; }
            public string TColor { get; set; }
            public string BColor { get; set; }
            public string Type { get; set; }
            public string Custom1 { get; set; }

            public string Custom2 { get; set; }
            public string Custom3 { get; set; }
            public string Custom4 { get; set; }

            /// <summary>
            /// Name, Field, Type and Custom1 to Custom4 stay null rather than empty, and Width
            /// stays 0, so code reading them must handle null.
            /// </summary>
            public FieldsEntity()
            {
                Id = 0;
                Fixed = false;
                SumType = "";
                Sort = false;
                Sort_Name = "";
                Click = false;
                Edit = false;
                Align = "center";
                Level = "";
                TColor = "";
                BColor = "";
            }
        }
    }
}
