// Plain stand-in for the outside framework's sales-target data access DATargetSet
// (Cloud.Public.DataAccess): the framework's own SQL of target sets, target parameters and depot /
// employee targets, which is not here. Queries answer no rows, checks answer false, and the
// writes change nothing.
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.DataAccess
{
    public partial class DATargetSet
    {
        public DbPageTable GetTargetSetByMonth(DbBase db, DbPageTable pt, CloudParamEntity p) { return pt; }
        public DbArray GetTargetSetType(DbBase db, CloudParamEntity p) { return new DbArray(); }
        public DbArray GetTargetSetByMonthDepotSub(DbBase db, string code) { return new DbArray(); }
        public DbArray GetTargetSetByMonthSub(DbBase db, string code, string depot_id) { return new DbArray(); }
        public void Add(DbBase db, object data) { }
        public void Edit(DbBase db, object data, string code) { }
        public void SaveDepotSub(DbBase db, string code, CloudParamEntity p) { }
        public void RemoveDepotSub(DbBase db, string code, CloudParamEntity p) { }
        public void SaveSub(DbBase db, object data) { }
        public void Delete(DbBase db, string code) { }
        public void DeleteDepotSub(DbBase db, CloudParamEntity p) { }
        public void DeleteSub(DbBase db, string id) { }
        public void UpdateTargetSetData(DbBase db, string id, string userName) { }
        public void DeleteTargetSetData(DbBase db, string id) { }
        public void EditTargetSetBatch(DbBase db, DbArray data, CloudParamEntity p) { }
        public bool CheckTargetDepot(DbBase db, CloudParamEntity p) { return false; }
        public void ReadTargetSet(DbBase db, CloudParamEntity p) { }
        public DbArray GetTargetParam(DbBase db, CloudParamEntity p) { return new DbArray(); }
        public DbArray GetTargetParamSub(DbBase db, CloudParamEntity p) { return new DbArray(); }
        public bool ChkeckTargetParam(DbBase db, string year, string month) { return false; }
        public void AddTargetParam(DbBase db, object data) { }
        public void AddTargetParamSub(DbBase db, object data) { }
        public void EditTargetParamSub(DbBase db, object data, object where) { }
        public void DeleteTargetParam(DbBase db, string id) { }
        public void DeleteTargetParamSub(DbBase db, string id) { }
        public DbArray GetTargetParamType(DbBase db, string id) { return new DbArray(); }
        public DbArray GetDptSumTarget(DbBase db, CloudParamEntity p) { return new DbArray(); }
        public DbArray GetDptTarget(DbBase db, CloudParamEntity p) { return new DbArray(); }
        public DbArray GetDptTargetEmp(DbBase db, CloudParamEntity p) { return new DbArray(); }
        public bool CheckDptTarget(DbBase db, CloudParamEntity p) { return false; }
        public void InitialDptTarget(DbBase db, CloudParamEntity p) { }
        public void InitialEmpTarget(DbBase db, CloudParamEntity p) { }
        public void InitialEmpByDayTarget(DbBase db, CloudParamEntity p) { }
        public void InitialDptTargetByEmpDayNums(DbBase db, CloudParamEntity p) { }
        public void EditDptTarget(DbBase db, CloudParamEntity p) { }
        public void EditDptTargetEmp(DbBase db, CloudParamEntity p) { }
        public void DeleteDptTargetEmp(DbBase db, CloudParamEntity p) { }
        public DbArray GetDptEmploye(DbBase db, CloudParamEntity p) { return new DbArray(); }
        public void AddDptTargetEmp(DbBase db, object data) { }
        public void AddDptTargetEmpSub(DbBase db, string id, CloudParamEntity p) { }
        public void ClearDptTargetEmp(DbBase db, CloudParamEntity p) { }
        public void EditDptTargetEmpClass(DbBase db, CloudParamEntity p) { }
        public DbArray GetDepotTargetReport(DbBase db, CloudParamEntity p) { return new DbArray(); }
        public DbArray GetEmployeTargetSetReport(DbBase db, CloudParamEntity p) { return new DbArray(); }
    }
}
