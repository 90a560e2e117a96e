/*
 * Shared helpers for the anti-counterfeiting platform and for resolving display names.
 * AntiTokenConfig and GetSyncRecord read the per-organization configuration rows and last-sync
 * rows straight from their tables. GetToken takes one configuration row and returns an access
 * token; whenever it fetches a new token, it writes the token and its expiry times both to the
 * table and back into that row. GetAuxpropName and GetAuxPropExtValues turn an auxiliary property
 * id into "label:value" text, caching the label dictionary on the instance, and
 * GetAssistantDataName looks up an assistant data entry's text in the user's locale.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ElementService;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.BD.BarCode.ServiceHelper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS.Core;
using Kingdee.K3.BD.BarCode.App.Core;
using Kingdee.BOS.App.Data;

namespace Kingdee.K3.BD.BarCode.Business.PlugIn.ConnectUnint
{
    /// <summary>
    /// The class holds both static helpers and instance state. Only the auxiliary-property methods
    /// use the instance fields, so only those need an object.
    /// </summary>
    public class CommonService
    {
        /// <summary>
        /// Timeout, in milliseconds, passed to every HttpGet call in GetToken.
        /// </summary>
        static readonly int TIME_OUT = 30000; // 30s
        /// <summary>
        /// UTF-8 encoding handed to HttpGet for the token requests.
        /// </summary>
        static readonly Encoding ENCODE = Encoding.GetEncoding("utf-8");

        /// <summary>
        /// K3单据同步至防伪防窜平台的类型
        /// </summary>
        public static readonly List<string> SYCN_TYPE = new List<string>() { "BD_CUSTOMER", "BD_BARCODEMAINFILE", "UN_SCANRECORDSET", "UN_PACKAGING" };

        /// <summary>
        /// 获取防伪防窜配置数据
        /// </summary>
        /// <returns></returns>
        public static DynamicObjectCollection AntiTokenConfig(Context context)
        {
            //查询防伪防窜的组织和URL对应关系
            string sql = string.Format(@"SELECT FUNINTORG, FURL,FAPPID,FAPPSECRET,FTOKEN,FREFRESHTOKEN,FTOKENEXPIRESIN,FREFRESHTOKENEXPIRESIN
                                                FROM T_UN_ANTICOUNTERFEITINGORG;");
            // Returns every configuration row with no filter. Each row carries one organization's
            // URL, app credentials and current token state, which GetToken reads and updates.
            DynamicObjectCollection antiConfigDys = DBUtils.ExecuteDynamicObject(context, sql);
            return antiConfigDys;
        }

        /// <summary>
        /// 获取T_UN_SYNCUNINTRECORD中所存的数据
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static DynamicObjectCollection GetSyncRecord(Context context)
        {
            try
            {
                //查询所有数据
                string sql = string.Format(@"SELECT FUNINTORG,FSYNCTYPE,FLASTSYNCTIME FROM T_UN_SYNCUNINTRECORD");
                // Returns every row: one for each organization and sync type, with its last sync
                // time.
                DynamicObjectCollection anticonuterdatas = DBUtils.ExecuteDynamicObject(context, sql);
                return anticonuterdatas;
            }
            catch (Exception ex)
            {
                // The error is logged with its stack trace and then rethrown as a new exception
                // that keeps only the message.
                BarCodeLog.Error("UN_ConnectUnint", "CommonService GetSyncRecord" + ex.Message + ex.StackTrace,ex);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 获取并更新Token
        /// </summary>
        /// <param name="context"></param>
        /// <param name="antiConfigDy"></param>
        /// <returns></returns>
        public static string GetToken(Context context, ref DynamicObject antiConfigDy)
        {
            try
            {
                string token = "";
                // A null row means no configuration was maintained for the organization.
                if (antiConfigDy == null)
                {
                    throw new Exception(ResManager.LoadKDString("请先维护防伪防窜组织对应关系!", "825524c17c0841c0", "APP_ISVPAAC2016062210550"));
                }
                string url = Convert.ToString(antiConfigDy["FURL"]);
                string appId = Convert.ToString(antiConfigDy["FAPPID"]);
                string appSecret = Convert.ToString(antiConfigDy["FAPPSECRET"]);
                // URL, app id and app secret are all required up front, because the fallback token
                // request below always needs the secret.
                if (url.IsNullOrEmptyOrWhiteSpace() || appId.IsNullOrEmptyOrWhiteSpace() || appSecret.IsNullOrEmptyOrWhiteSpace())
                {
                    throw new Exception(ResManager.LoadKDString("请先维护维护防伪防窜组织对应中的【URL】、【用户唯一凭证】、【用户唯一密钥】等字段", "5cbea2c2c0154047", "APP_ISVPAAC2016062210550"));
                }
                string tempToken = Convert.ToString(antiConfigDy["FTOKEN"]);
                string refreshToken = Convert.ToString(antiConfigDy["FREFRESHTOKEN"]);
                DateTime tokenEx = Convert.ToDateTime(antiConfigDy["FTOKENEXPIRESIN"]);
                DateTime refTokenEx = Convert.ToDateTime(antiConfigDy["FREFRESHTOKENEXPIRESIN"]);
                // A stored token is reused while its expiry time is still in the future. Example:
                // with a stored expiry of 12:00 and a current time of 11:59, the stored token is
                // returned without any request.
                if (!tempToken.IsNullOrEmptyOrWhiteSpace() && tokenEx > DateTime.Now)
                {
                    //Token 有效期内，直接用Token
                    token = tempToken;
                }
                else
                {
                    string reqURL = "";
                    // Otherwise the refresh token is tried first if it has not expired; if it has,
                    // the request using the app secret is sent instead.
                    if (!refreshToken.IsNullOrEmptyOrWhiteSpace() && refTokenEx > DateTime.Now)
                    {
                        //刷新Token有效，用refreshToke刷新获取新Token
                        reqURL = string.Format("{0}/open/oauth/refresh_token?type=client&appId={1}&refresh_token={2}", url, appId, refreshToken);
                    }
                    else
                    {
                        //Token 和 刷新Token全部失效，则重新获取Token
                        reqURL = string.Format("{0}/open/oauth/token?type=client&appId={1}&appSecret={2}", url, appId, appSecret);
                    }
                    string getRes = HttpUtility.HttpGet(reqURL, null, ENCODE, TIME_OUT);
                    JObject result = JsonConvert.DeserializeObject<JObject>(getRes);
                    // The response's "result" value is converted to a boolean. When the first
                    // request fails, whether it was a refresh or not, the secret-based request is
                    // sent one more time.
                    if (!Convert.ToBoolean(Convert.ToString(result["result"])))
                    {
                        //若刷新失效则重试下获取Token
                        reqURL = string.Format("{0}/open/oauth/token?type=client&appId={1}&appSecret={2}", url, appId, appSecret);
                        getRes = HttpUtility.HttpGet(reqURL, null, ENCODE, TIME_OUT);
                        result = JsonConvert.DeserializeObject<JObject>(getRes);
                    }
                    // If that request also fails, nothing is stored and the empty token is
                    // returned without an exception.
                    if (Convert.ToBoolean(Convert.ToString(result["result"])))
                    {
                        JObject packInfo = new JObject();
                        packInfo = result["data"] as JObject;
                        string newToken = Convert.ToString(packInfo["token"]);
                        string newrefToken = Convert.ToString(packInfo["refresh_token"]);
                        // expires_in is a number of seconds; for example, 7200 received at 10:00
                        // gives a token expiry of 12:00. The refresh token's expiry does not come
                        // from the response and is always set 30 days ahead.
                        double expiresIn = Convert.ToDouble(Convert.ToString(packInfo["expires_in"]));
                        DateTime nowDate = DateTime.Now;
                        DateTime newTokenEx = nowDate.AddSeconds(expiresIn);
                        DateTime newrefTokenEx = nowDate.AddDays(30);
                        // Rows are matched by app id, so every configuration row with this app id
                        // receives the new token.
                        string updateSql = @"UPDATE T_UN_ANTICOUNTERFEITINGORG SET FTOKEN=@FTOKEN, FREFRESHTOKEN=@FREFRESHTOKEN,FTOKENEXPIRESIN=@FTOKENEXPIRESIN,
                                                                FREFRESHTOKENEXPIRESIN=@FREFRESHTOKENEXPIRESIN  WHERE  FAPPID=@FAPPID;";
                        List<SqlParam> updateParams = new List<SqlParam>()
                        {
                            new SqlParam("@FTOKEN", KDDbType.String, newToken ?? string.Empty),
                            new SqlParam("@FREFRESHTOKEN", KDDbType.String, newrefToken ?? string.Empty),
                            new SqlParam("@FTOKENEXPIRESIN", KDDbType.DateTime, newTokenEx),
                            new SqlParam("@FREFRESHTOKENEXPIRESIN", KDDbType.DateTime, newrefTokenEx),
                            new SqlParam("@FAPPID", KDDbType.String, appId)
                        };
                        DBUtils.Execute(context, updateSql, updateParams);
                        token = newToken;
                        // Writing the new values into the row passed by reference lets later
                        // GetToken calls on the same row reuse the token without another request.
                        // The expiry times are stored as strings, which the Convert.ToDateTime
                        // calls above parse back.
                        antiConfigDy["FTOKEN"] = newToken;
                        antiConfigDy["FREFRESHTOKEN"] = newrefToken;
                        antiConfigDy["FTOKENEXPIRESIN"] = Convert.ToString(newTokenEx);
                        antiConfigDy["FREFRESHTOKENEXPIRESIN"] = Convert.ToString(newrefTokenEx);
                    }
                }
                return token;
            }
            catch (Exception ex)
            {
                // Every failure, including the configuration checks above, surfaces as a plain
                // Exception that carries only the original message.
                throw new Exception(ex.Message);
            }

        }
        /// <summary>
        /// 根据辅助属性ID获取辅助属组名称
        /// </summary>
        /// <param name="context"></param>
        /// <param name="auxpropId"></param>
        /// <returns></returns>
        public string GetAuxpropName(Context context, long auxpropId)
        {
            // Each call loads the flex item detail metadata and the view service into the instance
            // fields. The label dictionary is passed by reference, so once GetAuxPropExtValues
            // fills it, later calls on this instance reuse it.
            IMetaDataService metaDataService = ServiceFactory.GetService<IMetaDataService>(context);
            flexMetadata = (FormMetadata)metaDataService.Load(context, "BD_FLEXSITEMDETAILV", true);
            iserver = ServiceFactory.GetService<IViewService>(context);
            // The entries are joined with semicolons; for example, two entries give
            // "Color:Red;Size:L".
            string auxpropName = string.Join(";", GetAuxPropExtValues(context, flexMetadata, iserver, ref auxPropValues, auxpropId));
            return auxpropName;
        }

        /// <summary>
        /// Display label for each flex field key; a key without its first character is the property
        /// name on the loaded object.
        /// </summary>
        private Dictionary<string, string> auxPropValues;

        /// <summary>
        /// View service used to load the flex detail object by id.
        /// </summary>
        private IViewService iserver;

        /// <summary>
        /// Form metadata of BD_FLEXSITEMDETAILV, whose dynamic type describes the loaded object.
        /// </summary>
        private FormMetadata flexMetadata;

        public List<string> GetAuxPropExtValues(
          Context ctx,
          FormMetadata flexMetadata,
          IViewService iserver,
          ref Dictionary<string, string> auxPropValues,
          long axupropID)
        {
            // Only the dictionary is passed by reference, so it is the only value that persists in
            // the caller's field; metadata and a service loaded below stay local to this call.
            if (auxPropValues == null)
                auxPropValues = BarCodeCommonServiceHelper.GetFlexValues(ctx, 1);
            if (flexMetadata == null)
            {
                IMetaDataService service = ServiceFactory.GetService<IMetaDataService>(ctx);
                flexMetadata = (FormMetadata)service.Load(ctx, "BD_FLEXSITEMDETAILV", true);
                iserver = ServiceFactory.GetService<IViewService>(ctx);
            }
            Dictionary<long, DynamicObject> auxPropObjects = new Dictionary<long, DynamicObject>();
            List<string> values = new List<string>();
            // An id of zero or less, or an empty label dictionary, produces a single empty string,
            // so the joined name is empty.
            if (axupropID > 0L && auxPropValues.Count > 0)
            {
                DynamicObject auxPropObject = null;
                auxPropObjects.TryGetValue(axupropID, out auxPropObject);
                if (auxPropObject == null)
                {
                    // The flex detail object is loaded by id through the view service, using the
                    // flex form's dynamic type.
                    auxPropObject = iserver.LoadSingle(ctx, axupropID,
                        flexMetadata.BusinessInfo.GetDynamicObjectType());
                    auxPropObjects[axupropID] = auxPropObject;
                }
                foreach (string key in auxPropValues.Keys)
                {
                    // The first character of each key is dropped to get the property name. Keys
                    // whose property does not exist on the object, or whose value is null, add
                    // nothing.
                    string fieldKey = key.Substring(1, key.Length - 1);
                    if (auxPropObject.DynamicObjectType.Properties.ContainsKey(fieldKey))
                    {
                        if (auxPropObject[fieldKey] != null)
                        {
                            // Each entry has the form "label:value". Referenced data contributes
                            // its Name, or else FDataValue, or else DataValue; booleans become
                            // localized yes or no text; any other value is added only when it is
                            // not blank.
                            if (auxPropObject[fieldKey] is DynamicObject)
                            {
                                if (((DynamicObject)auxPropObject[fieldKey]).DynamicObjectType.Properties.ContainsKey("Name"))
                                    values.Add(auxPropValues[key] + ":" +
                                               Convert.ToString(((DynamicObject)auxPropObject[fieldKey])["Name"]));
                                else if (((DynamicObject)auxPropObject[fieldKey]).DynamicObjectType.Properties.ContainsKey(
                                             "FDataValue"))
                                    values.Add(auxPropValues[key] + ":" +
                                               ((DynamicObject)auxPropObject[fieldKey])["FDataValue"]);
                                else
                                    values.Add(auxPropValues[key] + ":" +
                                               Convert.ToString(((DynamicObject)auxPropObject[fieldKey])["DataValue"]));
                            }
                            else if (auxPropObject[fieldKey] is bool)
                                values.Add(auxPropValues[key] + ":" + (Convert.ToBoolean(auxPropObject[fieldKey])
                                                                           ? ResManager.LoadKDString("是", "004102030005356",
                                                                               SubSystemType.FORM)
                                                                           : ResManager.LoadKDString("否", "004102030005359",
                                                                               SubSystemType.FORM)));
                            else if (!string.IsNullOrWhiteSpace(Convert.ToString(auxPropObject[fieldKey])))
                                values.Add(auxPropValues[key] + ":" + Convert.ToString(auxPropObject[fieldKey]));
                        }
                    }
                }
            }
            else
                values.Add("");
            return values;
        }
        /// <summary>
        /// 根据辅助资料条目Id获取辅助资料名称
        /// </summary>
        /// <param name="context"></param>
        /// <param name="number"></param>
        /// <returns></returns>
        public static string GetAssistantDataName(Context context, string number)
        {
            string name = string.Empty;
            // The locale id is formatted into the SQL as an integer, while the argument is passed
            // as a string parameter matched against FENTRYID.
            string sql = string.Format("select FDATAVALUE from T_BAS_ASSISTANTDATAENTRY_L where FENTRYID=@FENTRYID and FLOCALEID={0}", context.UserLocale.LCID);
            // Only the first matching row is used, and when there is none the empty string is
            // returned.
            DynamicObject data=DBUtils.ExecuteDynamicObject(context, sql, null, null, CommandType.Text, new SqlParam("@FENTRYID", KDDbType.String, number ?? string.Empty)).FirstOrDefault();
            if(data!=null)
            {
                name = Convert.ToString(data["FDATAVALUE"]);
            }
            return name;
        }
    }

}
