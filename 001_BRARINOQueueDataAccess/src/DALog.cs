/*
 * Writes interface log records and work-progress snapshots as rows in two database tables through
 * a DbFactory supplied by the caller. Each public method sets one field before passing the entity
 * on. SetLogMessage assigns a new GUID string to LogID, and SetProgressState sets OperTime to the
 * local clock. A private helper then inserts the object by table name. en_Progress and
 * en_LogMessage are the row shapes, and the caller owns the DbFactory and any transaction around
 * it.
 */
using System;
using System.Collections.Generic;
using Cloud.Public;

namespace BRARINO.Queue.DataAccess
{
    public class DALog
    {
        public void SetLogMessage(DbFactory db, en_LogMessage en_log)
        {
            // This overwrites any LogID the constructor already set. Every call therefore inserts
            // a fresh key, even when the same object is logged twice.
            en_log.LogID = Guid.NewGuid().ToString();
            LogMessage(db, en_log);
        }

        public void SetProgressState(DbFactory db, en_Progress en_pro)
        {
            // This is local time, not UTC, and it replaces any value the caller set. The stored
            // time is when the row is written.
            en_pro.OperTime = DateTime.Now;
            ProgressState(db, en_pro);
        }

        private void LogMessage(DbFactory db, object data)
        {
            db.Insert("lzj_OS_InterfaceLog", data);
        }

        private void ProgressState(DbFactory db, object data)
        {
            db.Insert("lzj_OS_WorkProgress", data);
        }
    }

    public class en_Progress
    {
        public en_Progress() { }
        public en_Progress(string _ProgressID, string _AllWork, string _NowWork, int _AllNum,
           int _NowNum, int _NowStatus, string _WorkInfo)
        {
            ProgressID = _ProgressID;
            AllWork = _AllWork;
            NowWork = _NowWork;
            AllNum = _AllNum;
            NowNum = _NowNum;
            NowStatus = _NowStatus;
            WorkInfo = _WorkInfo;
        }

        /// <summary>
        /// The last three arguments go to ZhxOrder, GYOrder and OpJson in that order. Neither
        /// constructor sets UpNum or UpStatus, so they stay 0 unless assigned.
        /// </summary>
        public en_Progress(string _ProgressID, string _AllWork, string _NowWork, int _AllNum,
           int _NowNum, int _NowStatus, string _WorkInfo, string _F22StyleID, string _JDStyleID, string _OpJson)
        {
            ProgressID = _ProgressID;
            AllWork = _AllWork;
            NowWork = _NowWork;
            AllNum = _AllNum;
            NowNum = _NowNum;
            NowStatus = _NowStatus;
            WorkInfo = _WorkInfo;
            ZhxOrder = _F22StyleID;
            GYOrder = _JDStyleID;
            OpJson = _OpJson;
        }

        public string ProgressID { get; set; }
        public string AllWork { get; set; }
        public string NowWork { get; set; }
        public Int32 AllNum { get; set; }
        public Int32 NowNum { get; set; }
        public Int32 NowStatus { get; set; }
        public string WorkInfo { get; set; }
        public DateTime OperTime { get; set; }


        public string ZhxOrder { get; set; }
        public string GYOrder { get; set; }
        public Int32 UpNum { get; set; }
        public Int32 UpStatus { get; set; }
        public string OpJson { get; set; }
    }


    public class en_LogMessage
    {
        public en_LogMessage() { }
        public en_LogMessage(string _interfaceID, string _workGroupID, string _workID, int _workState, string _workMessage)
        {
            LogID = Guid.NewGuid().ToString();
            interfaceID = _interfaceID;
            workGroupID = _workGroupID;
            workID = _workID;
            workState = _workState;
            workMessage = _workMessage;
        }
        public string LogID { get; set; }
        public string interfaceID { get; set; }
        public string workGroupID { get; set; }
        public string workID { get; set; }
        public int workState { get; set; }
        public string workMessage { get; set; }
    }
}
