/*
 * Sends the list of encryption certificates as JSON, mirroring the signing-certificate handler.
 * Any client message, or an OnEncryptDeviceChange event from SealAndCertDic, triggers a send, and
 * the event subscription made in the constructor is removed on close or error. It also defines
 * CertInfoList and CertItem, the payload types that both certificate-list handlers serialize.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using NLog;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LocalWebSocketService
{
    class EncryptCertListHandler : WebSocketBehavior
    {
        public EncryptCertListHandler()
        {
            SealAndCertDic.OnEncryptDeviceChange += OnEncryptDeviceChange;
        }
        protected override void OnMessage(MessageEventArgs e)
        {
            OnEncryptDeviceChange(null, null);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            SealAndCertDic.OnEncryptDeviceChange -= OnEncryptDeviceChange;
        }

        protected override void OnError(ErrorEventArgs e)
        {
            SealAndCertDic.OnEncryptDeviceChange -= OnEncryptDeviceChange;
        }

        private void OnEncryptDeviceChange(object sender, EventArgs eventArgs)
        {
            var signCerts = SealAndCertDic.GetEncryptCertList();
            try
            {
                var cil = new List<CertItem>();
                foreach (var cert in signCerts)
                {
                    cil.Add(new CertItem
                    {
                        CertCN = cert.Subject,
                        CertID = cert.SerialNumber,
                        CertTypeid = "5"
                    });
                }
                var cl = new CertInfoList
                {
                    CertInfolist = cil
                };
                Send(JsonConvert.SerializeObject(cl));
            }
            catch (Exception ex)
            {
                // A failure while building or sending the list replies with the bare text
                // "-2147483648", not JSON.
                Send(int.MinValue.ToString());
            }
        }
    }

    /// <summary>
    /// With Newtonsoft's default naming the JSON looks like
    /// {"CertInfolist":[{"CertCN":...,"CertID":...,"CertTypeid":"5"}]}, so clients depend on these
    /// exact property names.
    /// </summary>
    class CertInfoList
    {
        public List<CertItem> CertInfolist { get; set; }
    }

    class CertItem
    {
        public string CertCN { get; set; }
        public string CertID { get; set; }
        public string CertTypeid { get; set; }
    }
}
