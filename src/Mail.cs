/*
 * Sends HTML e-mail over SMTP and reports the outcome as a string: empty means sent, anything else
 * is an error message. Every public overload, whether it takes MailAddress lists or raw address
 * strings, funnels into the private SendMail. That method first checks the isSendMail app setting,
 * then reads the mailSettings section of the web or exe configuration. Values set in that section
 * override the static From, host, port and SSL defaults. Before sending, it replaces $key$
 * placeholders in the body, and because the body is passed by ref, the caller's string holds the
 * replaced text afterward.
 */
namespace MailTool
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration;
    using System.Net.Configuration;
    using System.Net.Mail;
    using System.Text;
    using System.Web;
    using System.Web.Configuration;

    public class Mail
    {
        //寄件者(可至web.config設定)
        private static MailAddress _From = new MailAddress("系統管理者<admin@mail.example>");

        //郵件SMTP(可至web.config設定)
        private static string _SMTP_Host = "msa.hinet.net"; //郵件域名SMTP認證主機.
        private static int _SMTP_Port = 25;//郵件域名SMTP認證PORT 25 .
        private static bool _SMTP_EnableSsl = false;//郵件域名SMTP是否啟用 SSL.

        /// <summary>
        /// 寄信者
        /// </summary>
        public static MailAddress From
        {
            get
            {
                return _From;
            }
            set
            {
                _From = value;
            }
        }

        /// <summary>
        /// SMTP主機(mta)
        /// </summary>
        public static string SMTP_Host
        {
            get
            {
                return _SMTP_Host;
            }
            set
            {
                _SMTP_Host = value;
            }
        }

        /// <summary>
        /// SMTP主機的Port(mta)
        /// </summary>
        public static int SMTP_Port
        {
            get
            {
                return _SMTP_Port;
            }
            set
            {
                _SMTP_Port = value;
            }
        }

        /// <summary>
        /// SMTP是否啟用SSL(mta)
        /// </summary>
        public static bool SMTP_EnableSsl
        {
            get
            {
                return _SMTP_EnableSsl;
            }
            set
            {
                _SMTP_EnableSsl = value;
            }
        }

        #region=SendMail=

        /// <summary>
        /// 寄信的基本方法
        /// </summary>
        /// <param name="pTo"></param>
        /// <param name="pSubject"></param>
        /// <param name="pBody"></param>
        /// <param name="pCc"></param>
        /// <param name="pBcc"></param>
        /// <param name="pfilePath"></param>
        /// <returns>空字串則寄信成功，非空字串則寄信失敗</returns>
        private static string SendMail(List<MailAddress> pTo, string pSubject, ref string pBody, List<MailAddress> pCc, List<MailAddress> pBcc, string[] pfilePath, Dictionary<string, string> pVariable)
        {
            // Declared outside the try so the finally block can dispose whatever was created
            // before a failure.
            MailMessage oMail = null;
            SmtpClient oSmtpClient = null;
            try
            {
                Encoding oEncoding = Encoding.UTF8;

                //-----
                //check mail sending
                bool isSendMail = WebConfigurationManager.AppSettings["isSendMail"] == "1";
                // Only the exact value "1" enables sending; a missing key reads as null and
                // disables it. This early return happens before placeholder replacement, so pBody
                // comes back unchanged in that case.
                if (!isSendMail)
                    return "組態檔的寄信功能尚未啟用！";

                //-----
                //read config
                System.Configuration.Configuration oConf = null;
                MailSettingsSectionGroup oMailSettings = null;
                // Inside a web request the configuration is opened for the application's path;
                // outside one, such as in a console or service host, the executable's own
                // configuration is used.
                if (HttpContext.Current != null)
                {
                    oConf = WebConfigurationManager.OpenWebConfiguration(HttpContext.Current.Request.ApplicationPath);
                }
                else
                {
                    oConf = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                }

                oMailSettings = (MailSettingsSectionGroup)oConf.GetSectionGroup("system.net/mailSettings");

                //=====Mail-Body-動態 置換
                if (pVariable != null)
                {
                    // Keys are matched case-sensitively with the dollar signs added. For example,
                    // {"Name": "Amy"} turns "Hi $Name$" into "Hi Amy". Replacements run in
                    // dictionary enumeration order, so a value that itself contains $OtherKey$ is
                    // only replaced if that key comes later.
                    foreach (KeyValuePair<string, string> oItem in pVariable)
                    {
                        pBody = pBody.Replace("$" + oItem.Key + "$", oItem.Value);
                    }
                }

                //=====寄給信件服務器
                oMail = new MailMessage();
                // The sender comes from the from attribute of the smtp element when it is
                // non-empty; otherwise the static From is used.
                oMail.From = (string.IsNullOrEmpty(oMailSettings.Smtp.From) ? _From : new MailAddress(oMailSettings.Smtp.From));

                oMail.Subject = pSubject;
                oMail.SubjectEncoding = oEncoding;

                oMail.Body = pBody;
                oMail.BodyEncoding = oEncoding;

                // The body is always sent as HTML, so plain text with line breaks will not keep
                // them unless it contains markup.
                oMail.IsBodyHtml = true;
                // Addresses whose trimmed text is empty are skipped in all three recipient lists.
                // A null entry in a list throws inside the try and is returned as error text.
                oMail.Priority = MailPriority.Normal;

                //收件者
                if (pTo != null)
                    foreach (var oMailAddress in pTo)
                        if (oMailAddress.Address.Trim() != string.Empty)
                            oMail.To.Add(oMailAddress);

                //副本
                if (pCc != null)
                    foreach (var oMailAddress in pCc)
                        if (oMailAddress.Address.Trim() != string.Empty)
                            oMail.CC.Add(oMailAddress);

                //密件副本
                if (pBcc != null)
                    foreach (var oMailAddress in pBcc)
                        if (oMailAddress.Address.Trim() != string.Empty)
                            oMail.Bcc.Add(oMailAddress);

                //附加檔案
                if (pfilePath != null)
                    foreach (var filePath in pfilePath)
                        if (filePath.Trim() != string.Empty)
                            oMail.Attachments.Add(new Attachment(filePath));


                //SmtpClient
                string oSMTP_Host = (string.IsNullOrEmpty(oMailSettings.Smtp.Network.Host) ? _SMTP_Host : oMailSettings.Smtp.Network.Host);
                // A port that the config file does not set, or sets to 0, counts as not configured
                // here, so the static port, 25 by default, is used.
                int oSMTP_Port = (oMailSettings.Smtp.Network.Port == 0 || oMailSettings.Smtp.Network.ElementInformation.Properties["port"].ValueOrigin != PropertyValueOrigin.SetHere ? _SMTP_Port : oMailSettings.Smtp.Network.Port);
                // The host falls back to the static value when the config host is null or empty,
                // mirroring the port rule above.
                oSmtpClient = new SmtpClient(oSMTP_Host, oSMTP_Port);
                // enableSsl from the config file applies where the file sets it, else the static field.
                oSmtpClient.EnableSsl = (oMailSettings.Smtp.Network.ElementInformation.Properties["enableSsl"].ValueOrigin == PropertyValueOrigin.SetHere ? oMailSettings.Smtp.Network.EnableSsl : _SMTP_EnableSsl);

                // The send is synchronous, so this call blocks until the server accepts or rejects
                // the message. If no To, CC or Bcc address survived filtering, SmtpClient throws,
                // and that error is returned as text.
                oSmtpClient.Send(oMail);

                return "";
            }
            catch (Exception ex)
            {
                // The message of every exception in the inner-exception chain is joined, each
                // prefixed by a CR-LF. For example, an SmtpException wrapping an IOException
                // yields "\r\nouter message\r\ninner message", so a failure result always starts
                // with a line break.
                string strErr = "";
                while (ex != null)
                {
                    strErr += "\r\n" + ex.Message;
                    ex = ex.InnerException;
                }
                return strErr;
            }
            finally
            {
                // Releases the connection and the attachment files, whether the send worked or not.
                if (oMail != null)
                    oMail.Dispose();
                if (oSmtpClient != null)
                    oSmtpClient.Dispose();
            }
        }

        private static void oSmtpClient_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                throw new Exception(e.Error.Message);
            }
        }

        /// <summary>
        /// SendMail 01
        /// </summary>
        /// <param name="pTo"></param>
        /// <param name="pSubject"></param>
        /// <param name="pBody"></param>
        /// <returns>空字串則寄信成功，非空字串則寄信失敗</returns>
        public static string SendMail(List<MailAddress> pTo, string pSubject, ref string pBody)
        {
            // To-only send with no CC, Bcc, attachments or placeholders.
            return SendMail(pTo, pSubject, ref pBody, null, null, null, null);
        }

        /// <summary>
        /// SendMail 02
        /// </summary>
        /// <param name="pTo"></param>
        /// <param name="pSubject"></param>
        /// <param name="pBody"></param>
        /// <param name="pCc">副本</param>
        /// <returns>空字串則寄信成功，非空字串則寄信失敗</returns>
        public static string SendMail(List<MailAddress> pTo, string pSubject, ref string pBody, List<MailAddress> pCc)
        {
            // Adds CC recipients; Bcc, attachments and placeholders stay off.
            return SendMail(pTo, pSubject, ref pBody, pCc, null, null, null);
        }

        /// <summary>
        /// SendMail 03
        /// </summary>
        /// <param name="pTo"></param>
        /// <param name="pSubject"></param>
        /// <param name="pBody"></param>
        /// <param name="pCc">副本</param>
        /// <param name="pBcc">密件副本</param>
        /// <returns>空字串則寄信成功，非空字串則寄信失敗</returns>
        public static string SendMail(List<MailAddress> pTo, string pSubject, ref string pBody, List<MailAddress> pCc, List<MailAddress> pBcc)
        {
            // Adds both CC and Bcc recipients without placeholder replacement.
            return SendMail(pTo, pSubject, ref pBody, pCc, pBcc, null, null);
        }

        /// <summary>
        /// SendMail 04
        /// </summary>
        /// <param name="pTo"></param>
        /// <param name="pSubject"></param>
        /// <param name="pBody"></param>
        /// <param name="pVariable">內容需帶動態化,例如:$Link$,將Link的值取代內文的$Link$處</param>
        /// <returns>空字串則寄信成功，非空字串則寄信失敗</returns>
        public static string SendMail(List<MailAddress> pTo, string pSubject, ref string pBody, Dictionary<string, string> pVariable)
        {
            // Sends to To recipients after replacing $key$ placeholders from pVariable.
            return SendMail(pTo, pSubject, ref pBody, null, null, null, pVariable);
        }

        /// <summary>
        /// SendMail 05
        /// </summary>
        /// <param name="pTo"></param>
        /// <param name="pSubject"></param>
        /// <param name="pBody"></param>
        /// <param name="pVariable">內容需帶動態化,例如:$Link$,將Link的值取代內文的$Link$處</param>
        /// <param name="pCc">副本</param>
        /// <returns>空字串則寄信成功，非空字串則寄信失敗</returns>
        public static string SendMail(List<MailAddress> pTo, string pSubject, ref string pBody, Dictionary<string, string> pVariable, List<MailAddress> pCc)
        {
            // Note that pVariable comes before pCc here, unlike the private method, where the
            // recipient lists come first.
            return SendMail(pTo, pSubject, ref pBody, pCc, null, null, pVariable);
        }

        /// <summary>
        /// SendMail 06
        /// </summary>
        /// <param name="pTo"></param>
        /// <param name="pSubject"></param>
        /// <param name="pBody"></param>
        /// <param name="pVariable">內容需帶動態化,例如:$Link$,將Link的值取代內文的$Link$處</param>
        /// <param name="pCc">副本</param>
        /// <param name="pBcc">密件副本</param>
        /// <returns>空字串則寄信成功，非空字串則寄信失敗</returns>
        public static string SendMail(List<MailAddress> pTo, string pSubject, ref string pBody, Dictionary<string, string> pVariable, List<MailAddress> pCc, List<MailAddress> pBcc)
        {
            // Same argument order as the previous overload, with Bcc added last.
            return SendMail(pTo, pSubject, ref pBody, pCc, pBcc, null, pVariable);
        }

        /// <summary>
        /// SendMail 07
        /// </summary>
        /// <param name="pTo"></param>
        /// <param name="pSubject"></param>
        /// <param name="pBody"></param>
        /// <param name="pVariable"></param>
        /// <returns>空字串則寄信成功，非空字串則寄信失敗</returns>
        public static string SendMail(string[] pTo, string pSubject, ref string pBody, Dictionary<string, string> pVariable)
        {
            // A null array leaves oTo null, so the mail goes out with no To recipients. Each
            // string is parsed by the MailAddress constructor outside any try, so an empty or
            // malformed address throws to the caller instead of returning an error string.
            List<MailAddress> oTo = null;
            if (pTo != null)
            {
                oTo = new List<MailAddress>();
                foreach (string item in pTo)
                {
                    MailAddress oMailAddress = new MailAddress(item);
                    oTo.Add(oMailAddress);
                }
            }
            // Resolves to the List-plus-Dictionary overload, which then calls the private method
            // with no CC, Bcc or attachments.
            return SendMail(oTo, pSubject, ref pBody, pVariable);
        }

        /// <summary>
        /// SendMail 08
        /// </summary>
        /// <param name="pTo"></param>
        /// <param name="pSubject"></param>
        /// <param name="pBody"></param>
        /// <returns>空字串則寄信成功，非空字串則寄信失敗</returns>
        public static string SendMail(string[] pTo, string pSubject, ref string pBody)
        {
            // The null argument binds to the Dictionary parameter of the string-array overload
            // above, so no placeholders are replaced.
            return SendMail(pTo, pSubject, ref pBody, null);
        }
        #endregion

        #region=SendMailOnlyToBcc=

        /// <summary>
        /// 發信給 Bcc 的人們
        /// </summary>
        /// <param name="pBcc"></param>
        /// <param name="pSubject"></param>
        /// <param name="pBody"></param>
        /// <returns>空字串則寄信成功，非空字串則寄信失敗</returns>
        public static string SendMailOnlyToBcc(List<MailAddress> pBcc, string pSubject, ref string pBody)
        {
            // Only Bcc recipients are given, so recipients cannot see each other's addresses. An
            // empty or null list makes the send fail with an error string.
            return SendMail(null, pSubject, ref pBody, null, pBcc, null, null);
        }

        /// <summary>
        /// 發信給 Bcc 的人們
        /// </summary>
        /// <param name="pBcc"></param>
        /// <param name="pSubject"></param>
        /// <param name="pBody"></param>
        /// <returns>空字串則寄信成功，非空字串則寄信失敗</returns>
        public static string SendMailOnlyToBcc(string[] pBcc, string pSubject, ref string pBody)
        {
            // A null or empty array gives a null list here, and nothing is sent.
            List<MailAddress> oBcc = GetMailAddressList(pBcc);
            if (oBcc != null && oBcc.Count > 0)
            {
                return SendMailOnlyToBcc(oBcc, pSubject, ref pBody);
            }
            // Returns null rather than an empty string or an error message, so callers that test
            // only for "" will not treat this as a success.
            return null;
        }
        #endregion

        #region=SendMailOnlyToBccDynamic=

        /// <summary>
        /// 發信給 Bcc 的人們(註:這樣有可能出現過多人視窗外的收件者)
        /// </summary>
        /// <param name="pBcc"></param>
        /// <param name="pSubject"></param>
        /// <param name="pBody"></param>
        /// <param name="pVariable">將 $pName$ 改為value</param>
        /// <returns>空字串則寄信成功，非空字串則寄信失敗</returns>
        public static string SendMailOnlyToBccDynamic(List<MailAddress> pBcc, string pSubject, ref string pBody, Dictionary<string, string> pVariable)
        {
            // Bcc-only send that also replaces $key$ placeholders in the body.
            return SendMail(null, pSubject, ref pBody, null, pBcc, null, pVariable);
        }

        /// <summary>
        /// 發信給 Bcc 的人們(註:這樣有可能出現過多人視窗外的收件者)
        /// </summary>
        /// <param name="pBcc"></param>
        /// <param name="pSubject"></param>
        /// <param name="pBody"></param>
        /// <param name="pVariable">將 $pName$ 改為value</param>
        /// <returns>空字串則寄信成功，非空字串則寄信失敗</returns>
        public static string SendMailOnlyToBccDynamic(string[] pBcc, string pSubject, ref string pBody, Dictionary<string, string> pVariable)
        {
            // Same empty-input rule as the non-dynamic string-array version: a null or empty array
            // returns null without sending.
            List<MailAddress> oBcc = GetMailAddressList(pBcc);
            if (oBcc != null && oBcc.Count > 0)
            {
                return SendMailOnlyToBccDynamic(oBcc, pSubject, ref pBody, pVariable);
            }
            return null;
        }
        #endregion

        #region=Other function=

        /// <summary>
        /// Returns null, not an empty list, for a null or zero-length array. Each string must parse
        /// as an address, or the MailAddress constructor throws, and nothing here catches it.
        /// </summary>
        public static List<MailAddress> GetMailAddressList(string[] pMailAddressArray)
        {
            List<MailAddress> oList = null;
            if (pMailAddressArray != null && pMailAddressArray.Length > 0)
            {
                oList = new List<MailAddress>();
                foreach (string item in pMailAddressArray)
                {
                    MailAddress oMailAddress = new MailAddress(item);
                    oList.Add(oMailAddress);
                }
            }
            return oList;
        }
        #endregion
    }
}
