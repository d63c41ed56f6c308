// Stand-ins for small types of the outside framework (Cloud.Public.Entity): the system
// parameters (from the start's App.config, as the signed-in request has them), the data of a
// bill approval step, and the register of a user-defined (cross-tab) report that a handler hands
// to the front end's report engine (a plain description, serialized as it is).
using System;
using System.Collections.Generic;
using Cloud.Public;

namespace Cloud.Public.Entity
{
    /// <summary>One approval step asked for on a bill: id, kind of step, date, comment, user.</summary>
    public partial class FormChksureEntity
    {
        public FormChksureEntity() { date = DateTime.Now; comment = ""; }

        public FormChksureEntity(DbObject obj) : this()
        {
            id = obj.GetString("id");
            states = (EnumFormSureType)obj.GetInt32("states");
            if (obj.ContainsKey("date") && !obj.IsNullOrEmpty("date")) date = obj.GetDateTime("date");
            comment = obj.GetString("comment");
        }

        public string id { get; set; }
        public EnumFormSureType states { get; set; }
        public DateTime date { get; set; }
        public string comment { get; set; }
        public string userid { get; set; }
        public string username { get; set; }
    }


    public partial class DefineReportRegister
    {


        public void AddGroupFields(CustomReportFieldsArray fields) { GroupFields.AddRange(fields); }
        public void AddCrossFields(CustomReportFields[] fields) { CrossFields.AddRange(fields); }
        public void AddSummanyFields(CustomReportFields[] fields) { SummanyFields.AddRange(fields); }
    }
}
