/*
 * Builds a per-sale retail report for one depot and date range: one SQL statement selects
 * confirmed retail rows, sums their sub-rows, attaches the VIP code and a comma-joined employee
 * list, and writes the result into a table whose name is returned.
 */
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Order.DataAccess
{
    public class DASingleCodeSel
    {
        public string getReportData(DbBase db, CloudParamEntity p)
        {
            SqlBuilderEntity sqlBuilder = new SqlBuilderEntity(db);
            // Rows need sure > 0 and sure_date within the range, inclusive at both ends. FOR XML
            // PATH('') joins employee names with a trailing comma, which LEFT(name, LEN(name)-1)
            // removes, so employees X and Y give "X,Y," and then "X,Y". xuhao numbers rows by
            // set_date, then by code descending.
            sqlBuilder.AppendLine(@"SELECT a.id,a.code,d.name as employe_name,
    a.retail_class,a.set_date,a.znums,a.xpsums,a.spsums,a.fcalcsums,c.vipcode,
    SUM(b.vipcentum) AS centum,MAX(a.comment) as comment,sum(sc_sums) as scsums,
    max(a.selltype) as selltype,max(a.bill) as bill,cast(null as varchar(1000)) as scalpro_name,
    ROW_NUMBER()OVER(ORDER BY a.set_date,a.code desc) AS xuhao,
    max(a.single_code) as single_code
into @@temptable
FROM u_retail a
LEFT JOIN dbo.u_retailsub b ON a.id=b.code
LEFT JOIN vip_user c ON a.vipuser_id=c.id
LEFT JOIN 
(
SELECT b.id,LEFT(name,LEN(name)-1) AS name
FROM ( 
       SELECT id,(SELECT name + ','
                  FROM (
				        SELECT a.id,c.name
				        FROM u_retail a
				        inner JOIN dbo.u_retailemp b ON a.id=b.code
				        inner JOIN dbo.b_employe c ON b.emp_id=c.id   
                        where a.depot_id = @filter_depot
                        ) C
                  WHERE C.id = A.id 
                  FOR
                  XML PATH('')
                  ) AS name
       FROM (
		    SELECT a.id,c.name
		    FROM u_retail a
		    inner JOIN dbo.u_retailemp b ON a.id=b.code
		    inner JOIN dbo.b_employe c ON b.emp_id=c.id
            where a.depot_id = @filter_depot
		) A
       GROUP BY  id 
) B
) d ON a.id=d.id
WHERE a.depot_id=@filter_depot
    and a.sure_date between @filter_begdate and @filter_enddate
    and a.sure>0
    --and not exists(select 1 from u_retail t1 where t1.single_id > 0 and t1.single_id = a.id)
GROUP BY  a.id,a.code,d.name,a.retail_class,a.set_date,a.znums,a.xpsums,a.spsums,a.fcalcsums,c.vipcode 
  ");
            // The depot comes from p.Depot_Id, and both dates are read from p by key.
            sqlBuilder.Execute(new
            {
                filter_depot = p.Depot_Id,
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value
            });
            // Callers read the report rows through this table name.
            return sqlBuilder.TableName;
        }
    }
}
