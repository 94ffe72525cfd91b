/*
 * Writes and reads the order, member, stored-value and purchase records that sit in SQL Server
 * tables, each public static method building one parameterized statement and handing it to
 * dbClass.GetSingle or filling a DataSet through dbClass.dbConnect. A sale is stored as one
 * u_pf_order_main header from MainAdd followed by one u_pf_order_enum line per item from EmunAdd;
 * the static rowdr field links the two, so MainAdd must run before the lines of the same order.
 * Member registration takes the next number from GetMemberMaxID, and balance changes go to
 * u_mem_money with a sequence taken from GetVip_SortMaxID. MemberPayAdd writes a flow record and,
 * for a consumption, also writes the matching balance row through AddConsumption.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
namespace WeiShopClient
{
    /// <summary>
    /// Holds no instance state; every member is static and all methods share the single rowdr
    /// field, so calls from several threads or orders at once see the same header row.
    /// </summary>
    class dbControl
    {
        /// <summary>
        /// The header row last passed to MainAdd; EmunAdd reads its vc_cardid to choose line
        /// prices, so it must be set by MainAdd for the same order before any line is added.
        /// </summary>
        public static DataRow rowdr;
        #region ## 订单头表 ##
        public static long MainAdd(DataRow row, string sheet_no)
        {
            // Stores the row for the following EmunAdd calls; this assignment is the only place
            // rowdr is set.
            rowdr = row;
            StringBuilder strSql = new StringBuilder();
            strSql.Append("insert into u_pf_order_main(");
            strSql.Append("sheet_no,cust_no,branch_no,manage_type,discount,total_amt,paid_amt,order_status,deal_man,user_id,oper_date,valid_date,order_address,real_date,app_sign,create_date,express_no,express_ischarges,express_Freight_Payer,express_Freight_amt,Interval_day,create_branch,vip_no,visa_no,memo)");
            strSql.Append(" values (");
            strSql.Append("@sheet_no,@cust_no,@branch_no,@manage_type,@discount,@total_amt,@paid_amt,@order_status,@deal_man,@user_id,@oper_date,@valid_date,@order_address,@real_date,@app_sign,@create_date,@express_no,@express_ischarges,@express_Freight_Payer,@express_Freight_amt,@Interval_day,@create_branch,@vip_no,@visa_no,@memo)");
            // Appending the select lets one GetSingle round trip both run the insert and return
            // the identity it produced.
            strSql.Append(";select @@IDENTITY");
            SqlParameter[] parameters ={
					new SqlParameter("@sheet_no", SqlDbType.NVarChar,16),
					new SqlParameter("@cust_no", SqlDbType.NVarChar,12),
					new SqlParameter("@branch_no", SqlDbType.NVarChar,6),
					new SqlParameter("@manage_type", SqlDbType.NVarChar,2),
					new SqlParameter("@discount", SqlDbType.Decimal),
					new SqlParameter("@total_amt", SqlDbType.Decimal),
					new SqlParameter("@paid_amt", SqlDbType.Decimal),
					new SqlParameter("@order_status", SqlDbType.NVarChar,2),
					new SqlParameter("@deal_man", SqlDbType.NVarChar,4),
					new SqlParameter("@user_id", SqlDbType.NVarChar,4),
					new SqlParameter("@oper_date", SqlDbType.DateTime),
					new SqlParameter("@valid_date", SqlDbType.DateTime),
					new SqlParameter("@order_address", SqlDbType.NVarChar,60),
					new SqlParameter("@real_date", SqlDbType.DateTime),
					new SqlParameter("@app_sign", SqlDbType.NVarChar,2),
					new SqlParameter("@create_date", SqlDbType.DateTime),
					new SqlParameter("@express_no", SqlDbType.NVarChar,4),
					new SqlParameter("@express_ischarges", SqlDbType.NVarChar,1),
					new SqlParameter("@express_Freight_Payer", SqlDbType.NVarChar,1),
					new SqlParameter("@express_Freight_amt", SqlDbType.Decimal),
					new SqlParameter("@Interval_day", SqlDbType.Int),
                    new SqlParameter("@create_branch", SqlDbType.NVarChar,6),
					new SqlParameter("@vip_no", SqlDbType.NVarChar,20),
                    new SqlParameter("@visa_no", SqlDbType.NVarChar,2),
                    new SqlParameter("@memo", SqlDbType.NVarChar,500)
                 };
            // Parameter positions follow the declaration order above, so a column added to the
            // statement needs its SqlParameter and its index assignment kept in step.
            parameters[0].Value = sheet_no;
            parameters[1].Value = "0";
            parameters[2].Value = "0001";
            parameters[3].Value = "1";
            parameters[4].Value = row["d_discount"];
            // An empty vc_cardid selects the undiscounted d_amount for both total and paid amount,
            // otherwise d_disamount is used; for example d_amount 100 and d_disamount 90 with a
            // card id of 123 store 90 in both columns.
            if (row["vc_cardid"].ToString() == "")
            {
                parameters[5].Value = row["d_amount"];
                parameters[6].Value = row["d_amount"];
            }else
            {
                parameters[5].Value = row["d_disamount"];
                parameters[6].Value = row["d_disamount"];
            }
            parameters[7].Value = "1";
            parameters[8].Value = "0";
            parameters[9].Value = "1001";
            // The same dt_operdate value is written to oper_date, valid_date, real_date and
            // create_date.
            parameters[10].Value = row["dt_operdate"];
            parameters[11].Value = row["dt_operdate"];
            // Joins name, address and mobile with semicolons, such as "Li;Road 5;138", into the
            // 60-character address column; a longer combined string will not fit the declared
            // parameter size.
            parameters[12].Value = row["vc_custname"] + ";" + row["vc_address"] + ";" + row["vc_mobile"];
            parameters[13].Value = row["dt_operdate"];
            parameters[14].Value = "0";
            parameters[15].Value = row["dt_operdate"];
            parameters[16].Value = "0";
            parameters[17].Value = "0";
            parameters[18].Value = "1";
            parameters[19].Value = "0";
            parameters[20].Value = "0";
            parameters[21].Value = "00";
            parameters[22].Value = row["vc_cardid"];
            parameters[23].Value = "03"; //微商城为03 其他收银机为02
            parameters[24].Value = row["vc_memo"];
            // The result is whatever scalar GetSingle returns for the batch; only null is treated
            // specially below.
            object obj = dbClass.GetSingle(strSql.ToString(), parameters);
            // A null result maps to 1 here, while EmunAdd maps it to 0, so callers cannot rely on
            // one shared failure value across these methods.
            if (obj == null)
            {
                return 1;
            }
            else
            {
                return Convert.ToInt64(obj);
            }
        }
        #endregion

        #region ## 订单明细表 ##
        /// <summary>
        /// Returns the item_no of the first row of u_goods_msg matching the caller's clause, or an
        /// empty string when no row matches or the value is empty.
        /// </summary>
        public static string EmunGetGoodsItem_no(string strWhere)
        {
            string DBName = "";
            // strWhere is appended directly after the table name with no separator other than the
            // space already in the string, so callers must pass the whole clause including its
            // where keyword, for example "where barcode='690123'".
            SqlDataAdapter ada = new SqlDataAdapter("select item_no from u_goods_msg " + strWhere, dbClass.dbConnect("", ref DBName));
            DataSet ds = new DataSet();
            ada.Fill(ds);
            if (ds.Tables[0].Rows.Count > 0)
            {
                // A DBNull item_no converts to an empty string and so also falls through to the
                // empty result.
                if (ds.Tables[0].Rows[0][0].ToString() != "")
                {
                    return ds.Tables[0].Rows[0][0].ToString();
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return "";
            }
        }
        public static long EmunAdd(DataRow row, int sheet_sn, string sheet_no)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("insert into u_pf_order_enum(");
            strSql.Append("sheet_no,sheet_sn,item_no,unit_type,barcode,now_unit,now_pack,now_qty,discount,org_price,real_price,sub_amt,branch_no,out_give_qty,sub_qty)");
            strSql.Append(" values (");
            strSql.Append("@sheet_no,@sheet_sn,@item_no,@unit_type,@barcode,@now_unit,@now_pack,@now_qty,@discount,@org_price,@real_price,@sub_amt,@branch_no,@out_give_qty,@sub_qty)");
            strSql.Append(";select @@IDENTITY");
            SqlParameter[] parameters ={
					new SqlParameter("@sheet_no", SqlDbType.NVarChar,16),
					new SqlParameter("@sheet_sn", SqlDbType.Decimal),
					new SqlParameter("@item_no", SqlDbType.NVarChar,8),
					new SqlParameter("@unit_type", SqlDbType.Int),
					new SqlParameter("@barcode", SqlDbType.NVarChar,25),
					new SqlParameter("@now_unit", SqlDbType.NVarChar,10),
					new SqlParameter("@now_pack", SqlDbType.Decimal),
					new SqlParameter("@now_qty", SqlDbType.Decimal),
					new SqlParameter("@discount", SqlDbType.Decimal),
					new SqlParameter("@org_price", SqlDbType.Decimal),
					new SqlParameter("@real_price", SqlDbType.Decimal),
					new SqlParameter("@sub_amt", SqlDbType.Decimal),
					new SqlParameter("@branch_no", SqlDbType.NVarChar,6),
					new SqlParameter("@out_give_qty", SqlDbType.Decimal),
					new SqlParameter("@sub_qty", SqlDbType.Decimal)};
            // The sheet number must match the one passed to MainAdd for the header so the lines
            // can be found and removed by DeleteOrderEnum.
            parameters[0].Value = sheet_no;
            parameters[1].Value = sheet_sn;
            parameters[2].Value = row["vc_item_no"];
            parameters[3].Value = 0;
            parameters[4].Value = row["vc_barcode"];
            parameters[5].Value = row["vc_unit"];
            // now_pack is fixed at 1, which is why sub_qty below equals the quantity multiplied by
            // 1.
            parameters[6].Value = "1";
            parameters[7].Value = row["i_quantity"];
            parameters[8].Value = "1";
            // Reads the header row held in rowdr, not the line row, so a line priced here follows
            // the card state of the last header inserted; if MainAdd has not run, rowdr is null
            // and the indexer throws.
            if (rowdr["vc_cardid"].ToString() == "")
            {
                parameters[9].Value = row["d_price_org"];
                parameters[10].Value = row["d_price"];
                // Without a card the line uses d_price: d_price 12.5 and i_quantity 3 give a
                // sub_amt of 37.5.
                parameters[11].Value = decimal.Parse(row["d_price"].ToString()) * decimal.Parse(row["i_quantity"].ToString());
            }else
            {
                // With a card both the original and real price take d_price_org, so d_price_org 15
                // and i_quantity 3 give a sub_amt of 45 regardless of d_price.
                parameters[9].Value = row["d_price_org"];
                parameters[10].Value = row["d_price_org"];
                parameters[11].Value = decimal.Parse(row["d_price_org"].ToString()) * decimal.Parse(row["i_quantity"].ToString());
            }
            
            parameters[12].Value = "0001";
            parameters[13].Value = 0;
            // decimal.Parse uses the current culture, so a quantity string that is empty or
            // formatted for another culture throws here before anything is written.
            parameters[14].Value = decimal.Parse(row["i_quantity"].ToString()) * decimal.Parse("1");
            object obj = dbClass.GetSingle(strSql.ToString(), parameters);
            if (obj == null)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt64(obj);
            }
        }
        #endregion

        #region ## 更新订单头表单状态 ##
        /// <summary>
        /// 更新订单头表单状态
        /// </summary>
        public static long UpdateOrderMain(string sheet_no)
        {
            // Marks the header with this sheet number as approved by setting app_sign to 1, a
            // fixed app_user and the current time; the returned number is GetSingle's scalar
            // converted to long, or 0 when it is null.
            StringBuilder strSql = new StringBuilder();
            strSql.Append("update u_pf_order_main set ");
            strSql.Append("app_sign=@app_sign, ");
            strSql.Append("app_user=@app_user, ");
            strSql.Append("app_date=@app_date ");
            strSql.Append(" where sheet_no=@sheet_no ");
            SqlParameter[] parameters ={
					new SqlParameter("@app_sign", SqlDbType.VarChar,2),
					new SqlParameter("@app_user", SqlDbType.VarChar,4),
					new SqlParameter("@app_date", SqlDbType.DateTime),
					new SqlParameter("@sheet_no", SqlDbType.VarChar,30)};
            parameters[0].Value = "1";
            parameters[1].Value = "1001";
            parameters[2].Value = DateTime.Now;
            parameters[3].Value = sheet_no;
            // The statement is an update with no select, and the method returns 0 whenever
            // GetSingle yields null for it.
            object obj = dbClass.GetSingle(strSql.ToString(), parameters);
            if (obj == null)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt64(obj);
            }
        }
        #endregion

        #region ## 会员资料更新 ##
        /// <summary>
        /// 会员资料更新
        /// </summary>
        public static long UpdateMember(string vip_no,string phone,string address)
        {
            // Replaces the first mobile number and address of the member with this vip_no; the
            // result follows the same null-to-0 rule as the other update methods.
            StringBuilder strSql = new StringBuilder();
            strSql.Append("update u_mem_msg set ");
            strSql.Append("vip_mobil1=@vip_mobil1, ");
            strSql.Append("vip_address=@vip_address ");
            strSql.Append(" where vip_no=@vip_no ");
            // The mobile and address lengths here, 30 and 60, match the sizes AddMember declares
            // for the same columns.
            SqlParameter[] parameters ={
					new SqlParameter("@vip_mobil1", SqlDbType.VarChar,30),
                    new SqlParameter("@vip_address", SqlDbType.VarChar,60),
					new SqlParameter("@vip_no", SqlDbType.VarChar,20)};
            parameters[0].Value = phone;
            parameters[1].Value = address;
            parameters[2].Value = vip_no;
            object obj = dbClass.GetSingle(strSql.ToString(), parameters);
            if (obj == null)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt64(obj);
            }
        }
        #endregion

        #region ## 删除订单头表 ##
        /// <summary>
        /// 删除订单头表
        /// </summary>
        public static long DeleteOrderMain(string sheet_no)
        {
            // Deletes every header row with this sheet number; DeleteOrderEnum removes the
            // matching lines, and the two are separate calls with no transaction joining them
            // here.
            StringBuilder strSql = new StringBuilder();
            strSql.Append("delete from u_pf_order_main ");
            strSql.Append(" where sheet_no=@sheet_no");
            SqlParameter[] parameters ={
					new SqlParameter("@sheet_no", SqlDbType.VarChar,30)};
            parameters[0].Value = sheet_no;
            object obj = dbClass.GetSingle(strSql.ToString(), parameters);
            if (obj == null)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt64(obj);
            }
        }
        #endregion

        #region ## 删除订单明细表 ##
        /// <summary>
        /// Deletes every order line with this sheet number from u_pf_order_enum, returning
        /// GetSingle's scalar as a long or 0 when it is null.
        /// </summary>
        public static long DeleteOrderEnum(string sheet_no)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("delete from u_pf_order_enum ");
            strSql.Append(" where sheet_no=@sheet_no");
            SqlParameter[] parameters ={
					new SqlParameter("@sheet_no", SqlDbType.VarChar,30)};
            parameters[0].Value = sheet_no;
            object obj = dbClass.GetSingle(strSql.ToString(), parameters);
            if (obj == null)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt64(obj);
            }
        }
        #endregion

        #region ## 会员注册成功 ##
        /// <summary>
        /// 取得会员顺序号
        /// </summary>
        public static long GetMemberMaxID()
        {
            // Computes the next member number as the current maximum vip_no plus one, parsed as a
            // long, so every stored vip_no must hold only digits or long.Parse throws.
            string DBName = "";
            SqlDataAdapter ada = new SqlDataAdapter("select max(vip_no) from u_mem_msg ", dbClass.dbConnect("", ref DBName));
            DataSet ds = new DataSet();
            ada.Fill(ds);
            if (ds.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    // An empty table makes max return DBNull, whose string is empty, so the first
                    // member gets number 1.
                    if (dr[0].ToString() == "")
                    {
                        return 1;
                    }
                    else
                    {
                        // For a maximum of "0000000041" this returns 42, which AddMember formats
                        // back to "0000000042"; the loop body returns on the first row, so it
                        // never runs more than once.
                        return long.Parse(dr[0].ToString()) + 1;
                    }
                }

            }
            // Reached only when the query yields no rows at all.
            return 100;
        }
        #endregion
        #region ## 检查该用户是否已经是会员 ##
        /// <summary>
        /// Reports whether any member row already carries this WeChat id in vip_bytxt1, the column
        /// AddMember and UpdateMemberWX write it to.
        /// </summary>
        public static bool Exists(string weixin_id)
        {
            string DBName = "";
            SqlDataAdapter ada = new SqlDataAdapter("select * from u_mem_msg where vip_bytxt1=@vip_bytxt1", dbClass.dbConnect("", ref DBName));
            // A null id is sent as an empty string, so it matches rows whose vip_bytxt1 is empty
            // rather than rows where it is NULL.
            ada.SelectCommand.Parameters.AddWithValue("@vip_bytxt1", weixin_id ?? "");
            DataSet ds = new DataSet();
            ada.Fill(ds);
            if (ds.Tables[0].Rows.Count > 0)
            {
                return true;
            }
            return false;
        }
        #endregion


        #region ## 添加会员 ##
        /// <summary>
        /// 添加会员
        /// </summary>
        public static long AddMember(string weixin_id, string name, string pxcode, string sex, string psd,string phone,string address,string memTypeID)
        {
            // Inserts a new member row with the given details and fixed defaults, returning the
            // selected @@IDENTITY, or 1 when GetSingle gives back null.
            StringBuilder strSql = new StringBuilder();
            strSql.Append("insert into u_mem_msg(");
            strSql.Append("vip_no,vip_dispno,viptype_no,card_no,card_type,vip_name,vip_pycode,vip_sex,vip_birth_flag,vip_pwd,vip_status,ctrl_valid,init_total_amt,init_integral,vip_credit_amt,vip_IsUpgrade,vip_adviser_man,lock_user,branch_no,vip_have_pwd,init_balance_amt,vip_IsLimit,baby1_birth_flag,vip_mobil1,vip_address,vip_bytxt1,vip_start_date,vip_end_date,create_date,vip_not_sms)");
            strSql.Append(" values (");
            strSql.Append("@vip_no,@vip_dispno,@viptype_no,@card_no,@card_type,@vip_name,@vip_pycode,@vip_sex,@vip_birth_flag,@vip_pwd,@vip_status,@ctrl_valid,@init_total_amt,@init_integral,@vip_credit_amt,@vip_IsUpgrade,@vip_adviser_man,@lock_user,@branch_no,@vip_have_pwd,@init_balance_amt,@vip_IsLimit,@baby1_birth_flag,@vip_mobil1,@vip_address,@vip_bytxt1,@vip_start_date,@vip_end_date,@create_date,@vip_not_sms)");
            strSql.Append(";select @@IDENTITY");
            SqlParameter[] parameters ={
					new SqlParameter("@vip_no", SqlDbType.NVarChar,20),
					new SqlParameter("@vip_dispno", SqlDbType.NVarChar,30),
					new SqlParameter("@viptype_no", SqlDbType.NVarChar,2),
					new SqlParameter("@card_no", SqlDbType.NVarChar,40),
					new SqlParameter("@card_type", SqlDbType.NVarChar,2),
					new SqlParameter("@vip_name", SqlDbType.NVarChar,30),
					new SqlParameter("@vip_pycode", SqlDbType.NVarChar,30),
					new SqlParameter("@vip_sex", SqlDbType.NVarChar,10),
					new SqlParameter("@vip_birth_flag", SqlDbType.Char,1),
					new SqlParameter("@vip_pwd", SqlDbType.NVarChar,20),
					new SqlParameter("@vip_status", SqlDbType.Char,1),
					new SqlParameter("@ctrl_valid", SqlDbType.Char,1),
					new SqlParameter("@init_total_amt", SqlDbType.Decimal),
					new SqlParameter("@init_integral", SqlDbType.Decimal),
					new SqlParameter("@vip_credit_amt", SqlDbType.Decimal),
					new SqlParameter("@vip_IsUpgrade", SqlDbType.Char,1),
					new SqlParameter("@vip_adviser_man", SqlDbType.NVarChar,4),
					new SqlParameter("@lock_user", SqlDbType.NVarChar,4),
					new SqlParameter("@branch_no", SqlDbType.NVarChar,6),
					new SqlParameter("@vip_have_pwd", SqlDbType.Char,1),
					new SqlParameter("@init_balance_amt", SqlDbType.Decimal),
					new SqlParameter("@vip_IsLimit", SqlDbType.Char,1),
					new SqlParameter("@baby1_birth_flag", SqlDbType.Char,1),
					new SqlParameter("@vip_mobil1", SqlDbType.NVarChar,30),
					new SqlParameter("@vip_address", SqlDbType.NVarChar,60),
					new SqlParameter("@vip_bytxt1", SqlDbType.NVarChar,255),
					new SqlParameter("@vip_start_date", SqlDbType.DateTime),
					new SqlParameter("@vip_end_date", SqlDbType.DateTime),
					new SqlParameter("@create_date", SqlDbType.DateTime),
					new SqlParameter("@vip_not_sms", SqlDbType.Char,1)};
            // Reads the maximum number and inserts in two separate steps; the format pads to ten
            // digits, so 42 becomes "0000000042".
            parameters[0].Value = GetMemberMaxID().ToString("0000000000");
            // The phone number is used as the display number, the card number and the first
            // mobile, so ExistsMember and UpdateMemberWX later look members up by this phone
            // value.
            parameters[1].Value = phone;
            parameters[2].Value = memTypeID;
            parameters[3].Value = phone;
            parameters[4].Value = '1';
            parameters[5].Value = name;
            parameters[6].Value = pxcode;
            parameters[7].Value = sex;
            parameters[8].Value = '0';
            // The password goes to vip_pwd, while ExistsMember and UpdateMemberWX match against
            // vip_web_pwd, which this insert does not set.
            parameters[9].Value = psd;
            parameters[10].Value = '2';
            parameters[11].Value = '0';
            parameters[12].Value = 0;
            parameters[13].Value = 0;
            parameters[14].Value = 0;
            parameters[15].Value = 'p';
            parameters[16].Value = "0";
            parameters[17].Value = "0";
            parameters[18].Value = "00";
            parameters[19].Value = '0';
            parameters[20].Value = 0;
            parameters[21].Value = '0';
            parameters[22].Value = '0';
            parameters[23].Value = phone;
            parameters[24].Value = address;
            // Stores the WeChat id in vip_bytxt1, which is what Exists checks before a
            // registration.
            parameters[25].Value = weixin_id;
            parameters[26].Value = DateTime.Now;
            // Membership starts now and runs to a fixed end date; DateTime.Parse on this ISO-form
            // string reads it as the last day of 2099.
            parameters[27].Value = DateTime.Parse("2099-12-31");
            parameters[28].Value = DateTime.Now;
            parameters[29].Value = '0';
            object obj = dbClass.GetSingle(strSql.ToString(), parameters);
            if (obj == null)
            {
                return 1;
            }
            else
            {
                return Convert.ToInt64(obj);
            }
        }
        #endregion

        #region ## 用户充值成功 ##
        public static long AddRecharge(string vip_no,decimal amount)
        {
            string vip_sort = "";
            string update_flow="";
            // Fills vip_sort with the member's highest existing sort plus one; when the member has
            // no money rows it stays empty and becomes "1" on the next line.
            GetVip_SortMaxID(vip_no,ref vip_sort,ref update_flow);
            vip_sort = string.IsNullOrEmpty(vip_sort) ? "1" : vip_sort;
            StringBuilder strSql = new StringBuilder();
            strSql.Append("insert into u_mem_money(");
            strSql.Append("vip_no,branch_no,money_type,vip_sort,value_amt,use_amt,ctrl_valid,from_branch,voucher_no,memo,create_user,create_date,update_flow,update_time,update_branch,trans_upflag)");
            strSql.Append(" values (");
            strSql.Append("@vip_no,@branch_no,@money_type,@vip_sort,@value_amt,@use_amt,@ctrl_valid,@from_branch,@voucher_no,@memo,@create_user,@create_date,@update_flow,@update_time,@update_branch,@trans_upflag)");
            strSql.Append(";select @@IDENTITY");
            SqlParameter[] parameters ={
					new SqlParameter("@vip_no", SqlDbType.NVarChar,20),
					new SqlParameter("@branch_no", SqlDbType.NVarChar,6),
					new SqlParameter("@money_type", SqlDbType.Char,1),
					new SqlParameter("@vip_sort", SqlDbType.Decimal),
					new SqlParameter("@value_amt", SqlDbType.Decimal),
					new SqlParameter("@use_amt", SqlDbType.Decimal),
					new SqlParameter("@ctrl_valid", SqlDbType.Char,1),
					new SqlParameter("@from_branch", SqlDbType.NVarChar,4),
					new SqlParameter("@voucher_no", SqlDbType.NVarChar,36),
					new SqlParameter("@memo", SqlDbType.NVarChar,255),
					new SqlParameter("@create_user", SqlDbType.NVarChar,4),
					new SqlParameter("@create_date", SqlDbType.DateTime),
					new SqlParameter("@update_flow", SqlDbType.Decimal),
					new SqlParameter("@update_time", SqlDbType.DateTime),
					new SqlParameter("@update_branch", SqlDbType.NVarChar,6),
					new SqlParameter("@trans_upflag", SqlDbType.NVarChar,1)};
            parameters[0].Value = vip_no;
            parameters[1].Value = "*";
            parameters[2].Value = '4';
            // The sort string from GetVip_SortMaxID is always digits or "1" here, so this parse
            // succeeds unless a stored vip_sort is not a whole number.
            parameters[3].Value = decimal.Parse(vip_sort);
            parameters[4].Value = amount;
            parameters[5].Value = 0;
            parameters[6].Value = '0';
            parameters[7].Value = "00";
            // The same fixed voucher string is written by AddConsumption, so voucher_no does not
            // distinguish individual rows.
            parameters[8].Value = "7cbb6f90025d7145a3bbb1aef985c845";
            parameters[9].Value = "";
            parameters[10].Value = "1001";
            parameters[11].Value = DateTime.Now;
            // update_flow is written as 0 even though GetVip_SortMaxID returns an incremented
            // value for it.
            parameters[12].Value = 0;
            parameters[13].Value = DateTime.Now;
            parameters[14].Value = "00";
            parameters[15].Value = "";
            object obj = dbClass.GetSingle(strSql.ToString(), parameters);
            if (obj == null)
            {
                return 1;
            }
            else
            {
                return Convert.ToInt64(obj);
            }
        }
        #endregion

        #region ## 在充值成功后，获取顺序号 ##
        /// <summary>
        /// Looks up the member's money rows with the highest vip_sort and returns, through the ref
        /// arguments, that sort and its update_flow each increased by one; the return value is 0 on
        /// every path.
        /// </summary>
        public static long GetVip_SortMaxID(string vip_no,ref string vip_sort,ref string update_flow)
        {
            string DBName="";
            // The subquery restricts the outer select to the row or rows carrying the maximum sort
            // for this member, and both references use the same @vip_no parameter.
            SqlDataAdapter ada = new SqlDataAdapter(@"
select vip_sort,update_flow from u_mem_money where vip_no=@vip_no" + " and vip_sort=(select max(vip_sort) from u_mem_money where vip_no=@vip_no)", dbClass.dbConnect("", ref DBName));
            ada.SelectCommand.Parameters.AddWithValue("@vip_no", vip_no ?? "");
            DataSet ds = new DataSet();
            ada.Fill(ds);
            if (ds.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    // Only the first returned row is used: a stored vip_sort of 3 with update_flow
                    // 7 gives "4" and "8"; long.Parse throws if either column is NULL or holds a
                    // fraction.
                    vip_sort = (long.Parse(dr[0].ToString()) + 1).ToString();
                    update_flow = (long.Parse(dr[1].ToString()) + 1).ToString();
                    return 0;
                }

            }
            // When the member has no rows the ref strings keep whatever the caller passed in,
            // which is why both callers default an empty vip_sort to "1".
            return 0;
        }
        #endregion

        #region ## 新增进货单 ##
        /// <summary>
        /// 进货单头表
        /// </summary>
        public static long StockMainAdd(string sdata)
        {
            // Splits a comma-separated string into sheet_no, branch_no, sup_no, total_amt and
            // create_branch in that order, such as "CG001,0001,S01,250.00,0001"; fewer than five
            // fields throws IndexOutOfRangeException and a comma inside a value shifts every later
            // field.
            string[] da = sdata.Split(',');
            StringBuilder strSql = new StringBuilder();
            strSql.Append("INSERT INTO u_cg_order_main (");
            strSql.Append("sheet_no, branch_no, sup_no, manage_type, Interval_day, deal_man, total_amt, paid_amt, order_status, visa_no, user_id, oper_date, valid_date, app_sign, app_user, create_date, express_no,express_ischarges, express_Freight_Payer, express_Freight_amt, create_branch)");
            strSql.Append(" values (");
            strSql.Append("@sheet_no,@branch_no,@sup_no,@manage_type,@Interval_day,@deal_man,@total_amt,@paid_amt,@order_status,@visa_no,@user_id,@oper_date,@valid_date,@app_sign,@app_user,@create_date,@express_no,@express_ischarges,@express_Freight_Payer,@express_Freight_amt,@create_branch)");
            strSql.Append(";select @@IDENTITY");
            SqlParameter[] parameters ={
					new SqlParameter("@sheet_no", SqlDbType.NVarChar,16),
					new SqlParameter("@branch_no", SqlDbType.NVarChar,6),
					new SqlParameter("@sup_no", SqlDbType.NVarChar,12),
					new SqlParameter("@manage_type", SqlDbType.NVarChar,1),
					new SqlParameter("@Interval_day", SqlDbType.Int),
					new SqlParameter("@deal_man", SqlDbType.NVarChar,4),
					new SqlParameter("@total_amt", SqlDbType.Decimal),
					new SqlParameter("@paid_amt", SqlDbType.Decimal),
					new SqlParameter("@order_status", SqlDbType.NVarChar,1),
					new SqlParameter("@visa_no", SqlDbType.NVarChar,2),
					new SqlParameter("@user_id", SqlDbType.NVarChar,4),
					new SqlParameter("@oper_date", SqlDbType.DateTime),
					new SqlParameter("@valid_date", SqlDbType.DateTime),
					new SqlParameter("@app_sign", SqlDbType.NVarChar,2),
					new SqlParameter("@app_user", SqlDbType.NVarChar,4),
					new SqlParameter("@create_date", SqlDbType.DateTime),
					new SqlParameter("@express_no", SqlDbType.NVarChar,4),
					new SqlParameter("@express_ischarges", SqlDbType.NVarChar,2),
					new SqlParameter("@express_Freight_Payer", SqlDbType.NVarChar,1),
					new SqlParameter("@express_Freight_amt", SqlDbType.Decimal),
                    new SqlParameter("@create_branch", SqlDbType.NVarChar,6)
                 };
            parameters[0].Value = da[0];
            parameters[1].Value = da[1];
            parameters[2].Value = da[2];
            parameters[3].Value = "1";
            parameters[4].Value = 0;
            parameters[5].Value = "0";
            // The total is passed as the raw string field and converted by the data provider to
            // the declared decimal type, unlike StockEnumAdd which parses its numbers first.
            parameters[6].Value = da[3];
            parameters[7].Value = 0;
            parameters[8].Value = "0";
            parameters[9].Value = "01";
            parameters[10].Value = "1001";
            parameters[11].Value = DateTime.Now;
            // The order stays valid for ten days from the moment of insertion.
            parameters[12].Value = DateTime.Now.AddDays(10);
            parameters[13].Value = "0";
            parameters[14].Value = "0";
            parameters[15].Value = DateTime.Now;
            parameters[16].Value = "0";
            parameters[17].Value = "0";
            parameters[18].Value = '2';
            parameters[19].Value = 0;
            parameters[20].Value = da[4];
            // Returns the selected @@IDENTITY, or 1 when GetSingle gives back null.
            object obj = dbClass.GetSingle(strSql.ToString(), parameters);
            if (obj == null)
            {
                return 1;
            }
            else
            {
                return Convert.ToInt64(obj);
            }
        }

        /// <summary>
        /// 进货单明细
        /// </summary>
        public static long StockEnumAdd(string sdata)
        {
            // Expects seventeen comma-separated fields: sheet_no, sheet_sn, item_no, barcode,
            // now_unit, now_pack, unit_type, discount, org_price, real_price, tax_rate, sub_qty,
            // give_qty, sub_amt, in_qty, in_give_qty and now_qty, at indexes 0 to 16.
            string[] da = sdata.Split(',');
            StringBuilder strSql = new StringBuilder();
            strSql.Append("INSERT INTO u_cg_order_enum (");
            strSql.Append("sheet_no,sheet_sn,item_no,barcode,now_unit,now_pack,unit_type,discount,org_price,real_price,tax_rate,sub_qty,give_qty,sub_amt,in_qty,in_give_qty,mx_bynum1,mx_bynum2,mx_bynum3,now_qty)");
            strSql.Append(" values (");
            strSql.Append("@sheet_no,@sheet_sn,@item_no,@barcode,@now_unit,@now_pack,@unit_type,@discount,@org_price,@real_price,@tax_rate,@sub_qty,@give_qty,@sub_amt,@in_qty,@in_give_qty,@mx_bynum1,@mx_bynum2,@mx_bynum3,@now_qty)");
            strSql.Append(";select @@IDENTITY");
            SqlParameter[] parameters ={
					new SqlParameter("@sheet_no", SqlDbType.NVarChar,16),
					new SqlParameter("@sheet_sn", SqlDbType.Decimal),
					new SqlParameter("@item_no", SqlDbType.NVarChar,8),
					new SqlParameter("@barcode", SqlDbType.NVarChar,25),
					new SqlParameter("@now_unit", SqlDbType.NVarChar,10),
					new SqlParameter("@now_pack", SqlDbType.Decimal),
					new SqlParameter("@unit_type", SqlDbType.Int),
					new SqlParameter("@discount", SqlDbType.Decimal),
					new SqlParameter("@org_price", SqlDbType.Decimal),
					new SqlParameter("@real_price", SqlDbType.Decimal),
					new SqlParameter("@tax_rate", SqlDbType.Decimal),
					new SqlParameter("@sub_qty", SqlDbType.Decimal),
					new SqlParameter("@give_qty", SqlDbType.Decimal),
					new SqlParameter("@sub_amt", SqlDbType.Decimal),
					new SqlParameter("@in_qty", SqlDbType.Decimal),
					new SqlParameter("@in_give_qty", SqlDbType.Decimal),
					new SqlParameter("@mx_bynum1", SqlDbType.NVarChar,60),
					new SqlParameter("@mx_bynum2", SqlDbType.NVarChar,60),
					new SqlParameter("@mx_bynum3", SqlDbType.NVarChar,60),
					new SqlParameter("@now_qty", SqlDbType.Decimal)};
            parameters[0].Value = da[0];
            // Every numeric field is parsed with the current culture before the insert, so one
            // malformed or empty number throws FormatException and nothing is written.
            parameters[1].Value = decimal.Parse(da[1]);
            parameters[2].Value = da[2];
            parameters[3].Value = da[3];
            parameters[4].Value = da[4];
            parameters[5].Value = decimal.Parse(da[5]);
            parameters[6].Value = int.Parse(da[6]);
            parameters[7].Value = decimal.Parse(da[7]);
            parameters[8].Value = decimal.Parse(da[8]);
            parameters[9].Value = decimal.Parse(da[9]);
            parameters[10].Value = decimal.Parse(da[10]);
            parameters[11].Value = decimal.Parse(da[11]);
            parameters[12].Value = decimal.Parse(da[12]);
            parameters[13].Value = decimal.Parse(da[13]);
            parameters[14].Value = decimal.Parse(da[14]);
            parameters[15].Value = decimal.Parse(da[15]);
            // The three mx_bynum columns take no input from sdata and are always written as "0".
            parameters[16].Value = "0";
            parameters[17].Value = "0";
            parameters[18].Value = "0";
            // now_qty comes from the last field, index 16, even though its column is last in the
            // statement rather than following in_give_qty in the input.
            parameters[19].Value = decimal.Parse(da[16]);
            object obj = dbClass.GetSingle(strSql.ToString(), parameters);
            if (obj == null)
            {
                return 1;
            }
            else
            {
                return Convert.ToInt64(obj);
            }
        }
        #endregion



        #region ## 会员交易单 ##
        /// <summary>
        /// 充值成功后，把交易写进去
        /// </summary>
        public static long MemberPayAdd(string vip_no,decimal amount,string vip_oper_type,string msg,string type,string payment_no)
        {
            // Writes one u_mem_flow record for a member payment or top-up and, for a consumption,
            // then writes the matching u_mem_money row; returns the flow insert's scalar, the
            // consumption row's id, or 1.
            try
            {
                // The member must exist: the Rows[0] reads below throw IndexOutOfRangeException
                // when getMemberInfo returns no rows for this vip_no.
                DataSet ds = getMemberInfo(vip_no);

                StringBuilder strSql = new StringBuilder();
                strSql.Append("INSERT u_mem_flow (");
                strSql.Append("vip_flow , vip_no , card_no , vip_dispno , oper_date , oper_user , branch_no , vip_oper_type , save_amt , fy_amt , payment_no , payment_amt , coin_rate , oper_memo,sales_amt)");
                strSql.Append(" values (");
                // vip_flow is generated by the server with NEWID, so no flow key is passed in.
                strSql.Append("NEWID(),@vip_no,@card_no,@vip_dispno,@oper_date,@oper_user,@branch_no,@vip_oper_type,@save_amt,@fy_amt,@payment_no,@payment_amt,@coin_rate,@oper_memo,@sales_amt)");
                strSql.Append(";select @@IDENTITY");
                SqlParameter[] parameters ={
					new SqlParameter("@vip_no", SqlDbType.NVarChar,20),
					new SqlParameter("@card_no", SqlDbType.NVarChar,40),
					new SqlParameter("@vip_dispno", SqlDbType.NVarChar,30),
					new SqlParameter("@oper_date", SqlDbType.DateTime),
					new SqlParameter("@oper_user", SqlDbType.NVarChar,4),
					new SqlParameter("@branch_no", SqlDbType.NVarChar,6),
					new SqlParameter("@vip_oper_type", SqlDbType.NVarChar,2),
					new SqlParameter("@save_amt", SqlDbType.Decimal),
					new SqlParameter("@fy_amt", SqlDbType.Decimal),
					new SqlParameter("@payment_no", SqlDbType.NVarChar,2),
					new SqlParameter("@payment_amt", SqlDbType.Decimal),
					new SqlParameter("@coin_rate", SqlDbType.Decimal),
					new SqlParameter("@oper_memo", SqlDbType.NVarChar,255),
                    new SqlParameter("@sales_amt", SqlDbType.Decimal)
                    };
                parameters[0].Value = vip_no;
                parameters[1].Value = ds.Tables[0].Rows[0]["card_no"];
                parameters[2].Value = ds.Tables[0].Rows[0]["vip_dispno"];
                parameters[3].Value = DateTime.Now;
                parameters[4].Value = "1001";
                parameters[5].Value = ds.Tables[0].Rows[0]["branch_no"];
                parameters[6].Value = vip_oper_type;
                // type is compared case-sensitively against "consumption" and "Recharge"; any
                // other value leaves parameters 7 to 13 with no value assigned.
                if (type == "consumption")
                {
                    parameters[7].Value = "0";//储值金额=0
                    parameters[8].Value = "0";//方便券=0
                    parameters[9].Value = payment_no;//'01'现金
                    // For a consumption of 35, save_amt is 0 and both payment_amt and sales_amt
                    // are 35.
                    parameters[10].Value = amount;//现金+方便券
                    parameters[11].Value = 0;//人民币折算率
                    parameters[12].Value = msg;
                    parameters[13].Value = amount; 
                }
                if (type == "Recharge")
                {
                    // For a top-up of 200, save_amt and payment_amt are both 200 and sales_amt is
                    // 0.
                    parameters[7].Value = amount; ////储值金额
                    parameters[8].Value = "0";////方便券=0
                    parameters[9].Value = payment_no;//'01'现金
                    parameters[10].Value = amount;//金额=储值金额
                    parameters[11].Value = 0; 
                    parameters[12].Value = msg;
                    parameters[13].Value = "0";
                }
                object obj = dbClass.GetSingle(strSql.ToString(), parameters);
                if (obj == null)
                {
                    return 1;
                }
                else
                {
                    // The consumption row is written only after the flow insert has returned a
                    // non-null scalar, and its id then replaces that scalar as the method's
                    // result.
                    if (type == "consumption")
                    {
                        obj = AddConsumption(vip_no,amount);
                    }
                    // AddConsumption returns a boxed long, so for a consumption this branch always
                    // reaches the conversion and returns its id.
                    if (obj == null)
                    {
                        return 1;
                    }
                    else
                    {
                        return Convert.ToInt64(obj);
                    }
                    
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #endregion

        #region ## 识别消费记录 ##
        /// <summary>
        /// Records a spend of amount as a u_mem_money row mirroring AddRecharge but with value_amt
        /// 0 and use_amt set to the amount, taking the next vip_sort the same way.
        /// </summary>
        public static long AddConsumption(string vip_no, decimal amount)
        {
            string vip_sort = "";
            string update_flow = "";
            GetVip_SortMaxID(vip_no, ref vip_sort, ref update_flow);
            // A member with no earlier money rows starts at sort 1, matching AddRecharge so both
            // kinds of row share one sequence per member.
            vip_sort = string.IsNullOrEmpty(vip_sort) ? "1" : vip_sort;
            StringBuilder strSql = new StringBuilder();
            strSql.Append("insert into u_mem_money(");
            strSql.Append("vip_no,branch_no,money_type,vip_sort,value_amt,use_amt,ctrl_valid,from_branch,voucher_no,memo,create_user,create_date,update_flow,update_time,update_branch,trans_upflag)");
            strSql.Append(" values (");
            strSql.Append("@vip_no,@branch_no,@money_type,@vip_sort,@value_amt,@use_amt,@ctrl_valid,@from_branch,@voucher_no,@memo,@create_user,@create_date,@update_flow,@update_time,@update_branch,@trans_upflag)");
            strSql.Append(";select @@IDENTITY");
            SqlParameter[] parameters ={
					new SqlParameter("@vip_no", SqlDbType.NVarChar,20),
					new SqlParameter("@branch_no", SqlDbType.NVarChar,6),
					new SqlParameter("@money_type", SqlDbType.Char,1),
					new SqlParameter("@vip_sort", SqlDbType.Decimal),
					new SqlParameter("@value_amt", SqlDbType.Decimal),
					new SqlParameter("@use_amt", SqlDbType.Decimal),
					new SqlParameter("@ctrl_valid", SqlDbType.Char,1),
					new SqlParameter("@from_branch", SqlDbType.NVarChar,4),
					new SqlParameter("@voucher_no", SqlDbType.NVarChar,36),
					new SqlParameter("@memo", SqlDbType.NVarChar,255),
					new SqlParameter("@create_user", SqlDbType.NVarChar,4),
					new SqlParameter("@create_date", SqlDbType.DateTime),
					new SqlParameter("@update_flow", SqlDbType.Decimal),
					new SqlParameter("@update_time", SqlDbType.DateTime),
					new SqlParameter("@update_branch", SqlDbType.NVarChar,6),
					new SqlParameter("@trans_upflag", SqlDbType.NVarChar,1)};
            parameters[0].Value = vip_no;
            parameters[1].Value = "*";
            parameters[2].Value = '4';
            parameters[3].Value = decimal.Parse(vip_sort);
            parameters[4].Value = 0;
            // Only use_amt carries the spend, so a spend of 35 gives value_amt 0 and use_amt 35.
            parameters[5].Value = amount;
            parameters[6].Value = '0';
            parameters[7].Value = "00";
            parameters[8].Value = "7cbb6f90025d7145a3bbb1aef985c845";
            parameters[9].Value = "";
            parameters[10].Value = "1001";
            parameters[11].Value = DateTime.Now;
            parameters[12].Value = 0;
            parameters[13].Value = DateTime.Now;
            parameters[14].Value = "00";
            parameters[15].Value = "";
            // Returns the selected @@IDENTITY, or 1 when GetSingle gives back null.
            object obj = dbClass.GetSingle(strSql.ToString(), parameters);
            if (obj == null)
            {
                return 1;
            }
            else
            {
                return Convert.ToInt64(obj);
            }
        }
        #endregion

        #region ## 获取 会员资料 ##
        /// <summary>
        /// 获取 会员资料
        /// </summary>
        public static DataSet getMemberInfo(string vip_no)
        {
            // Returns every column of the member rows with this vip_no in a DataSet whose first
            // table is empty when no member matches.
            string DBName = "";
            string sqlstr = "select * from u_mem_msg where vip_no=@vip_no";
            // This lookup passes Program.DB_DBNAME to dbConnect, while the other reads in this
            // class pass an empty name.
            SqlDataAdapter ada = new SqlDataAdapter(sqlstr, dbClass.dbConnect(Program.DB_DBNAME, ref DBName));
            ada.SelectCommand.Parameters.AddWithValue("@vip_no", vip_no ?? "");
            DataSet ds = new DataSet();
            ada.Fill(ds);
            return ds;
        }
        #endregion

        #region ## 检查用户名和密码是否存在 ##
        /// <summary>
        /// Returns true when a member row has this display number and web password, which is the
        /// pair UpdateMemberWX uses to find the row it links.
        /// </summary>
        public static bool ExistsMember(string name,string pwd)
        {
            string DBName = "";
            SqlDataAdapter ada = new SqlDataAdapter("select * from u_mem_msg where vip_dispno=@vip_dispno and vip_web_pwd=@vip_web_pwd", dbClass.dbConnect("", ref DBName));
            ada.SelectCommand.Parameters.AddWithValue("@vip_dispno", name ?? "");
            // Null name or password is sent as an empty string, so both are compared as given with
            // no hashing done here.
            ada.SelectCommand.Parameters.AddWithValue("@vip_web_pwd", pwd ?? "");
            DataSet ds = new DataSet();
            ada.Fill(ds);
            if (ds.Tables[0].Rows.Count > 0)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region ## 更新微信号 ##
        /// <summary>
        /// 更新微信号
        /// </summary>
        public static long UpdateMemberWX(string weixin,string name,string pwd)
        {
            // Links a WeChat id to the member matching this display number and web password by
            // writing it to vip_bytxt1, which Exists later checks; returns GetSingle's scalar as a
            // long, or 0 when it is null.
            StringBuilder strSql = new StringBuilder();
            strSql.Append("update u_mem_msg set ");
            strSql.Append("vip_bytxt1=@vip_bytxt1 ");
            strSql.Append(" where vip_dispno=@vip_dispno and vip_web_pwd=@vip_web_pwd");
            SqlParameter[] parameters ={
					new SqlParameter("@vip_bytxt1", SqlDbType.VarChar,30),
                    new SqlParameter("@vip_dispno", SqlDbType.VarChar,30),
					new SqlParameter("@vip_web_pwd", SqlDbType.VarChar,32)};
            parameters[0].Value = weixin;
            parameters[1].Value = name;
            parameters[2].Value = pwd;
            object obj = dbClass.GetSingle(strSql.ToString(), parameters);
            if (obj == null)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt64(obj);
            }
        }
        #endregion
    }
}
