using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace LannoVia
{
    /// <summary>
    /// One answer of the PIN service. Reached is false when no answer came back, and Error
    /// then says why.
    /// </summary>
    internal class PinResult
    {
        public bool Reached, Ok, HasPin;
        public string Code = "", Error = "", Token = "";
        public int Wait, Left;
    }

    /// <summary>
    /// The server's PIN service: a form POST answered with JSON.
    /// </summary>
    internal static class PinApi
    {
        public static string Url { get { return "http://" + Paths.Server + "/api/pin"; } }

        public static PinResult Call(string action, string account, string password, string pin, string newPin)
        {
            PinResult r = new PinResult();
            string text;
            try
            {
                byte[] body = Encoding.UTF8.GetBytes("action=" + Uri.EscapeDataString(action) + "&userid=" + Uri.EscapeDataString(account ?? "") +
                    "&password=" + Uri.EscapeDataString(password ?? "") + "&pin=" + Uri.EscapeDataString(pin ?? "") + "&new_pin=" + Uri.EscapeDataString(newPin ?? ""));
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url);
                req.Proxy = null;
                req.Timeout = 10000;
                req.ReadWriteTimeout = 10000;
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                HttpWebResponse resp;
                // A refusal with a JSON body still carries its code.
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex) { resp = ex.Response as HttpWebResponse; if (resp == null) throw; }
                using (resp)
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    text = reader.ReadToEnd();
            }
            catch (Exception ex)
            {
                r.Error = ex.Message;
                return r;
            }

            try
            {
                Dictionary<string, object> d = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
                object v;
                // Anything that is not a JSON object with a code is no answer from the PIN service.
                if (d == null || !d.TryGetValue("code", out v) || v == null) throw new FormatException(Lang.L("คำตอบไม่ถูกต้อง", "unexpected answer"));
                r.Code = v.ToString();
                r.HasPin = d.TryGetValue("has_pin", out v) && v is bool && (bool)v;
                r.Wait = d.TryGetValue("wait", out v) && v != null ? Convert.ToInt32(v) : 0;
                r.Left = d.TryGetValue("left", out v) && v != null ? Convert.ToInt32(v) : 0;
                r.Token = d.TryGetValue("token", out v) && v != null ? v.ToString() : "";
            }
            catch (Exception ex)
            {
                r.Code = "";
                r.Error = ex.Message;
                return r;
            }
            r.Reached = true;
            r.Ok = r.Code == "ok";
            return r;
        }

        /// <summary>
        /// Six equal digits, or a run up or down such as 123456 or 654321.
        /// </summary>
        public static bool Weak(string pin)
        {
            bool same = true, up = true, down = true;
            for (int i = 1; i < pin.Length; i++)
            {
                int step = pin[i] - pin[i - 1];
                same &= step == 0;
                up &= step == 1;
                down &= step == -1;
            }
            return same || up || down;
        }
    }
}
