/*
 * Handles add, edit, delete and list requests for voucher detail lines through DACertSub, where a
 * document code identifies each group of lines. After every add, edit or delete, the detail totals
 * for that code are recomputed and written back onto a master voucher table. The request's menuid
 * decides which master table is updated. Each request opens one DbBase and passes it to both the
 * detail write and the refresh, so the refresh sees the change just made. Query only reads and
 * does no refresh.
 */
using System.Data;
using Cloud;
using Cloud.DataService;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Finance.DataAccess;

namespace BRARINO.Finance.BusinessLogic {
  /// <summary>
  /// 类名：BLCertSub
  /// 类功能: 凭证明细表
  /// </summary>
  [ApiAttr("凭证明细表业务")]
  public class BLCertSub:BaseBusiness {

    #region 凭证明细增删查

    /// <summary>
    /// 凭证明细表新增操作
    /// </summary>
    [ApiAttr("business.certsub.item.add" , "新增凭证明细")]
    public CloudDataEntity Add() {
      CloudDataEntity response = new CloudDataEntity();
      using ( DbBase db = self.GetDbBase() ) {
        DbObject o = self.GetDbObject;
        // Code and summary are required, and a failed check reports error code 301, as every check
        // in this class does. The other posted fields are passed through without checks.
        this.self.CheckStringParams("单据编号" , o.GetString("code") , true , 301);
        this.self.CheckObjectParams("摘要" , o.GetValue("st_zy") , true , 301);
        DACertSub x = new DACertSub();
        // The boxid is looked up by document code before the insert. Add returns it to the caller
        // as text, so the client learns the value the new row received.
        var boxid = x.getBox(db , o.GetString("code"));
        x.add(db , new {
          id = o.GetValue("id") ,
          code = o.GetValue("code") ,
          boxid = boxid ,
          st_km_code = o.GetValue("st_km_code") , //会计科目号
          st_km_name = o.GetValue("st_km_name") , //会计科目
          st_zy = o.GetValue("st_zy") ,
          yfsums = o.GetValue("yfsums") ,
          yssums = o.GetValue("yssums") ,
          comment = o.GetValue("comment") ,
          cr_name = this.self.UserName ,
          cr_date = this.self.GetDate ,
          depot_id = o.GetValue("depot_id") ,
          u_name = o.GetValue("u_name")
        });
        response.Data = boxid.ToString();
        // menuid is read from the raw request rather than the posted object. A value that
        // RefreshSummany does not list leaves the master totals unchanged.
        var menuid = self.Get("menuid").ToInt32();
        this.RefreshSummany(db , o.GetString("code") , menuid);
      }
      return response;
    }

    /// <summary>
    /// 凭证明细表编辑操作
    /// </summary>
    [ApiAttr("business.certsub.item.edit" , "编辑证明细")]
    public void Edit() {
      using ( DbBase db = self.GetDbBase() ) {
        DbObject o = self.GetDbObject;
        this.self.CheckStringParams("单据编号" , o.GetString("code") , true , 301);
        this.self.CheckObjectParams("摘要" , o.GetValue("st_zy") , true , 301);
        DACertSub x = new DACertSub();
        // Rows are matched by the posted id. Here boxid comes from the client instead of getBox,
        // and every edit overwrites the creator name and date with the current user and time.
        x.edit(db , new {
          boxid = o.GetValue("boxid") ,
          st_km_code = o.GetValue("st_km_code") ,
          st_km_name = o.GetValue("st_km_name") ,
          st_zy = o.GetValue("st_zy") ,
          yfsums = o.GetValue("yfsums") ,
          yssums = o.GetValue("yssums") ,
          comment = o.GetValue("comment") ,
          cr_name = this.self.UserName ,
          cr_date = this.self.GetDate ,
          depot_id = o.GetValue("depot_id") ,
          u_name = o.GetValue("u_name") ,
        } , o.GetString("id"));
        var menuid = self.Get("menuid").ToInt32();
        this.RefreshSummany(db , o.GetString("code") , menuid);
      }
    }

    /// <summary>
    /// 凭证明细表删除操作
    /// </summary>
    [ApiAttr("business.certsub.item.del" , "删除凭证明细")]
    public void Del() {
      using ( DbBase db = self.GetDbBase() ) {
        // Delete reads id and code straight from request parameters. Only id is validated, yet
        // code is the key used to recompute the master totals after the row is removed.
        string id = this.self.Get("id").Value; //单据明细id
        DACertSub x = new DACertSub();
        this.self.CheckStringParams("凭证明细" , id , true , 301);
        x.del(db , id);
        var menuid = self.Get("menuid").ToInt32();
        this.RefreshSummany(db , this.self.Get("code").Value , menuid);
      }
    }

    /// <summary>
    /// 凭证明细表列表获取操作
    /// </summary>
    [ApiAttr("business.certsub.list.get" , "获取凭证明细")]
    public CloudDataEntity Query() {
      CloudDataEntity response = new CloudDataEntity();
      using ( DbBase db = self.GetDbBase() ) {
        var code = this.self.Get("code").Value; //单据编号
        this.self.CheckStringParams("单据id" , code , true , 301);
        DACertSub data = new DACertSub();
        // Serializes the details returned for the code to JSON. No refresh follows because nothing
        // changes.
        response.Data = JsonHelper.ModelToJson(data.query(db , code));
      }
      return response;
    }

    #endregion 凭证明细增删查
    #region 主表余额刷新逻辑

    /// <summary>
    /// 刷新主表金额
    /// </summary>
    /// <param name="db"></param>
    /// <param name="code"></param>
    /// <param name="menuid"></param>
    private void RefreshSummany(DbFactory db , string code , int menuid) {
      //付款凭证
      if ( menuid == 1081007 || menuid == 3001034 ) {
        // The checks are independent ifs, so a menuid matching none of them skips the refresh.
        // 1081023 takes the same merchant voucher path as the first pair, and both store lists
        // lead to the same store refresh.
        this.RefreshMchCertSummany(db , code);
      }
      if (menuid == 1081023)
      {
          this.RefreshMchCertSummany(db, code);
      }
      //供应商资金收付
      if ( menuid == 1081004 ) {
        this.RefresSupCertSummany(db , code);
      }
      //店铺资金收入
      if ( menuid == 1081005 || menuid == 2001019 || menuid == 3001029 ) {
        this.RefresDptCertSummany(db , code);
      }
      //店铺资金支出
      if ( menuid == 1081006 || menuid == 2001018 || menuid == 3001030 ) {
        this.RefresDptCertSummany(db , code);
      }
    }

    /// <summary>
    /// 刷新单据金额的数据
    /// </summary>
    /// <param name="db"></param>
    /// <param name="code"></param>
    private void RefresDptCertSummany(DbFactory db , string code) {
      DACertSub x = new DACertSub();
      // Totals are recomputed from the current details of the code rather than adjusted by the
      // changed row, so add, edit and delete share one path. Both yfsums and yssums come from the
      // single getSum result.
      var sumdata = x.getSum(db , code);
      x.updateCert(db , "u_certdpt" , new {
        yfsums = sumdata.GetValue("yfsums") , //应付
        yssums = sumdata.GetValue("yssums")   //应收
      } , code);

    }

    /// <summary>
    /// 刷新供应商单据的余额
    /// </summary>
    /// <param name="db"></param>
    /// <param name="code"></param>
    private void RefresSupCertSummany(DbFactory db , string code) {
      DACertSub x = new DACertSub();
      // Same sum-and-write sequence as the store path, but it writes to u_certsup instead of
      // u_certdpt.
      var sumdata = x.getSum(db , code);

      x.updateCert(db , "u_certsup" , new {
        yfsums = sumdata.GetValue("yfsums") , //应付
        yssums = sumdata.GetValue("yssums")     //对方应付
      } , code);
    }

    /// <summary>
    /// 刷新付款凭证单的余额
    /// </summary>
    /// <param name="db"></param>
    /// <param name="code"></param>
    private void RefreshMchCertSummany(DbFactory db , string code) {
      DACertSub x = new DACertSub();
      // Unlike the other two refreshes, this one writes through updateMchCert, which takes no
      // table name.
      var sumdata = x.getSum(db , code);
      x.updateMchCert(db , new {
        yfsums = sumdata.GetValue("yfsums") , //应付
        yssums = sumdata.GetValue("yssums")   //应收
      } , code);
    }

    #endregion 主表余额刷新逻辑
  }
}
