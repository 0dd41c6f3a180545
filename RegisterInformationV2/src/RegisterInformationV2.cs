/*
 * Builds a RegisterInformationV2 from registration XML. FromXml reads product names from the
 * "products" element, a hex serial number from "ukey", and user fields from "user", each time
 * using the first element with that tag found in the document. ReadText is the shared helper: it
 * returns the inner text of a named descendant, and it throws with the field name when that
 * descendant is absent. This parsing path never fills Properties or Extension.
 */
using System;
using System.Collections.Generic;
using UKeyInfo;
using System.Xml;


namespace RegisterInformationV2
{
    [Serializable()]
    public class RegisterInformationV2 : UserInfo
    {
        
        /// <summary>
        /// 用户已经注册的产品，用于兼容旧产品
        /// </summary>
        public List<string> RegisteredProducts { get; set; }

        /// <summary>
        /// 额外的属性，例如VIP用户的名字等。
        /// </summary>
        public Dictionary<string,string> Properties { get; set; }

        public object Extension { get; set; }
        
        public static RegisterInformationV2 FromXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external entities or DTDs referenced by the XML are not fetched
            // while loading.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            List<string> registeredProducts;
            string serialNumber;
            {
                // Only the first "products" element counts, and its product names are gathered
                // before the result object exists.
                var nodeEnumerator = doc.GetElementsByTagName("products").GetEnumerator();
                if (nodeEnumerator == null)
                {
                    throw new Exception("注册信息文件非法");
                }
                nodeEnumerator.MoveNext();
                XmlElement rootNode = (XmlElement)nodeEnumerator.Current;
                // The list is created up front, so a document without "products" still yields an
                // empty list rather than null.
                registeredProducts = new List<string>();
                if (rootNode != null)
                {
                    foreach (XmlElement item in rootNode.ChildNodes)
                    {
                        // Each child of products contributes its name attribute. GetAttribute
                        // gives an empty string when the attribute is missing, and that entry is
                        // still added.
                        registeredProducts.Add(item.GetAttribute("name"));
                    }
                }
            }
            {
                var nodeEnumerator = doc.GetElementsByTagName("ukey").GetEnumerator();
                if (nodeEnumerator == null)
                {
                    throw new Exception("注册信息文件非法");
                }
                nodeEnumerator.MoveNext();
                XmlElement rootNode = (XmlElement)nodeEnumerator.Current;
                serialNumber = ReadText(rootNode, "serialNumber");
            }
            {
                var nodeEnumerator = doc.GetElementsByTagName("user").GetEnumerator();
                if (nodeEnumerator == null)
                {
                    throw new Exception("注册信息文件非法");
                }
                nodeEnumerator.MoveNext();
                XmlElement rootNode = (XmlElement)nodeEnumerator.Current;
                RegisterInformationV2 ret = new RegisterInformationV2();
                ret.UserID = ReadText(rootNode, "id");
                ret.UserName = ReadText(rootNode, "name");
                ret.Company = ReadText(rootNode, "company");
                ret.Position = ReadText(rootNode, "position");
                ret.Direction = ReadText(rootNode, "direction");
                ret.ExtraInfo = ReadText(rootNode, "extra");
                // The hex serial text read from ukey becomes the byte array stored in SerialID.
                ret.SerialID = Gx.Utility.ArrayUtility.ByteArrayFromHexString(serialNumber);
                ret.RegisteredProducts = registeredProducts;
                return ret;
            }
        }

        private static string ReadText(XmlElement node, string name)
        {
            // GetElementsByTagName searches all descendants, not just direct children, so the
            // first match in document order wins.
            var valueEnumerator = node.GetElementsByTagName(name).GetEnumerator();
            if (valueEnumerator != null)
            {
                valueEnumerator.MoveNext();
                XmlElement idElement = (XmlElement)valueEnumerator.Current;
                if (idElement != null)
                {
                    return idElement.InnerText;
                }
            }
            throw new Exception(string.Format("读取'{0}'失败",name));
        }

    }
}
