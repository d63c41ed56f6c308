/*
 * Reads what is needed to upload confirmed retail sales of esPOS-enabled stores, and writes the
 * upload status back to u_retail. It returns the store list with its interface settings, each
 * store's pending sale headers, and one sale's line items and payment total. The settings live in
 * general-purpose b_depot columns and are renamed by alias to the interface field names. The keys
 * chain from one query to the next: a store's depotid feeds Sel_DptRetailList, and a sale's docNo
 * (its code) feeds the line and payment queries.
 */
using System;
using System.Collections.Generic;
using Cloud.Public;

namespace BRARINO.Queue.DataAccess
{
    public class DARetailesPOSUpload_BRIMEREL
    {
        /// <summary>
        /// Selects active depots (states = 1) whose st_floor equals 'espos', ordered by depotid.
        /// st_contract_bgdate comes back as a yyyy-mm-dd string, which Sel_DptRetailList then uses
        /// as the earliest eligible sale date.
        /// </summary>
        public DbArray Sel_esPOSDptList(DbBase db, DbLog log)
        {
            string sql = @"
SELECT
         depotid ,
         --s_name ,
         --st_floor AS isespos ,
         CONVERT(VARCHAR(10), st_contract_bgdate, 120) AS st_contract_bgdate ,
         st_proportion AS apiurl ,          --楼层:接口对应的服务地址 http://203.0.113.10:8185/SalesTrans/rest/salestransaction/salestranslitev61,
         st_floor_manager AS apiKey ,       --面积:apiKey YOUR_API_KEY 
         st_container_type AS storeCode ,   --楼层经理:店铺编号storeCode   
         st_buss_circle AS tillId ,         --货柜类别:收款机器号tillId 00 
         st_bank_name AS cashier ,          --所属商圈:收款员编号cashier 666 
         st_bank_account AS itemCode ,      --开户行:货号itemCode TEST01  
         st_store_code AS itemOrgId ,       --帐号：货品所属机构的识别码itemOrgId 000151
         st_finan_code AS tenderCode ,      --商场专柜代码:付款方式编号tenderCode CH
         A.st_sale_name AS baseCurrencyCode --财务系统代码:本地货币编号baseCurrencyCode RMB  
FROM     b_depot A
WHERE    ISNULL(A.states, 0) = 1 AND ISNULL(st_floor, '') = 'espos'
--A.depotid = '2001034'
ORDER BY A.depotid;
";
            return ((DbFactory)db).Query(sql);
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbArray Sel_DptRetailList(DbBase db, Object data)
        {
            //sql条件(日期需和店铺的esPOS接口开始时间时间一致)
            string sql = @"
SELECT
      A.id ,
	  CONVERT(VARCHAR(10), A.sure_date, 120)+'.'+B.st_container_type+'.'+B.st_buss_circle+'.'+A.code AS docKey,

      CONVERT(VARCHAR(10), A.sure_date, 120) AS txDate ,
      CONVERT(VARCHAR(23), A.sure_date, 120) AS ledgerDatetime ,
      B.st_container_type AS storeCode ,
      B.st_buss_circle AS tillId ,
      A.code AS docNo ,

      B.st_bank_name AS cashier ,
      A.znums AS netQty ,
      A.fcalcsums AS netAmount
FROM  dbo.u_retail A
      INNER JOIN dbo.b_depot B ON A.depot_id = B.id
WHERE A.sure = 1
AND ISNULL(a.espos_state,0)<1 --失败的也重推
AND CONVERT(VARCHAR(10), A.sure_date, 120) >= CONVERT(VARCHAR(10), B.st_contract_bgdate, 120)
AND B.depotid =@depotid
ORDER BY A.sure_date;
";
            // data must supply @depotid, which is the store's depotid code and not its id; rows
            // come back oldest first. docKey joins sale date, storeCode, tillId and document code
            // with dots, for example <date>.S01.00.R100. The contract-date filter compares
            // yyyy-mm-dd strings, which sort the same way as the dates they hold.
            return ((DbFactory)db).Query(sql, data);
        }
        /// <summary>
        /// 获取零售单上传的子单列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbArray Sel_RetailSubList(DbBase db, Object data)
        {
            //sql条件
            string sql = @"
SELECT 
	ROW_NUMBER() OVER (ORDER BY A.[crdate]) AS salesLineNumber,
	C.st_bank_account AS itemCode,
	C.st_store_code AS itemOrgId,
	'*' AS itemLotNum,
	0 AS inventoryType,
	
	ISNULL(B.nums,0) AS qty,
	--0 AS itemDiscountLess,
	--0 AS totalDiscountLess,
	B.fcalcsums AS netAmount,
	ISNULL(B.comment,'') AS salesItemRemark
FROM
    dbo.u_retail AS A
    INNER JOIN dbo.u_retailsub AS B ON A.id = B.code
    INNER JOIN dbo.b_depot AS C ON A.depot_id = c.id
WHERE
    A.code = @code
ORDER BY A.[crdate];
";
            // Expects @code, the sale document code. Every line gets the same itemCode and
            // itemOrgId from the store record, a fixed lot '*' and inventory type 0.
            // salesLineNumber counts 1, 2, 3 over the returned rows.
            return ((DbFactory)db).Query(sql, data);
        }
        /// <summary>
        /// 获取零售单上传的支付子单列表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public DbArray Sel_RetailSkfsList(DbBase db, Object data)
        {
            //sql条件
            string sql = @"
SELECT
      MAX(C.st_sale_name) AS baseCurrencyCode ,
      MAX(C.st_finan_code) AS tenderCode ,
      SUM(ISNULL(B.sums, 0)) AS payAmount ,
      SUM(ISNULL(B.sums, 0)) AS baseAmount 
      --0 AS excessAmount
FROM  dbo.u_retail A
      INNER JOIN u_retailskfs B ON A.id = B.code
      INNER JOIN dbo.b_depot AS C ON A.depot_id = C.id
WHERE A.code =@code
AND ISNULL(B.byfcalc,0)=1
AND ISNULL(B.sums, 0) != 0
";
            // Returns one aggregate row for the sale code. Only payment rows flagged byfcalc = 1
            // with a nonzero amount are summed, and the same sum fills both payAmount and
            // baseAmount: payments of 100 and 50 give 150 in each. With no qualifying payments the
            // row still comes back, with NULL in every column.
            return ((DbFactory)db).Query(sql, data);
        }
        /// <summary>
        /// Updates the u_retail rows matched by where with the columns in data; the pending-sale
        /// query treats an espos_state below 1 or NULL as not yet uploaded.
        /// </summary>
        public void edit_up_status(DbBase db, Object data, Object where)
        {
            ((DbFactory)db).Update("u_retail", data, where);
        }
    }
}
