using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml;

using ObbeNia.Utilities;

namespace ObbeNia.LeProt
{
    /// <summary>
    /// Reads and writes the parameter XML file: root &lt;ixnemex&gt;, then &lt;communication&gt;
    /// holding &lt;lodaminfo&gt; and &lt;parameters&gt;.
    /// </summary>
    public static class ParameterFile
    {
        /// <summary>
        /// Save writes this value as the root's finger-print attribute and Load compares against it
        /// ignoring case; LoadIxnemexInfo does not check it.
        /// </summary>
        public static Guid FingerPrint = new Guid("DF4F778C-1549-4C1D-A504-6F0C69A615E5");

        /// <summary>
        /// Returns an empty dictionary when &lt;lodaminfo&gt; is absent. Ids that are not numbers
        /// in short range are skipped.
        /// </summary>
        public static Dictionary<int, string> LoadIxnemexInfo(string xmlFileName)
        {
            Dictionary<int, string> info = new Dictionary<int, string>();
            try
            { 
                XDocument loadXml = XDocument.Load(xmlFileName);
                // The root name is compared ignoring case, but the child element lookups below are
                // case-sensitive.
                if (loadXml.Root == null || string.Compare(loadXml.Root.Name.ToString(), "ixnemex", StringComparison.OrdinalIgnoreCase) != 0)
                    throw new XmlException("Invalid parameter file (root element is not <ixnemex>).");

                XElement communication = loadXml.Root.Element("communication");
                if (communication == null)
                    throw new XmlException("Invalid parameter file (<communication> element is missing).");

           
                XElement settingsInfo = communication.Element("lodaminfo");
                if (settingsInfo != null)
                {
                    var IxnemexInfoList = from infoitem in settingsInfo.Elements("infoitem")
                                                select infoitem;

                    foreach (XElement infoitem in IxnemexInfoList)
                    {
                        short infokey;
                        // An infoitem without id throws NullReferenceException and stops the loop.
                        // A repeated id keeps its last value.
                        if (short.TryParse(infoitem.Attribute("id").Value, out infokey))
                           info[infokey] = infoitem.Value;
                    }
                }


            }
            catch (Exception ex)
            {
                // The dictionary keeps whatever entries were added before the failure.
                Error.Instance.Report(ex);
            }

            return info;
        }

        /// <summary>
        /// Returns null on a finger-print mismatch, on a duplicate parameter Id, or after any
        /// reported exception. A file without &lt;parameters&gt; gives an empty array.
        /// </summary>
        public static LeProtParameterInfo[] Load(string xmlFileName)
        {
            List<LeProtParameterInfo> parameters = new List<LeProtParameterInfo>();
            LeProtParameterInfo[] result = null;

            try
            {
                XDocument xmlLoader = XDocument.Load(xmlFileName);
                if (xmlLoader.Root == null || string.Compare(xmlLoader.Root.Name.ToString(), "ixnemex", StringComparison.OrdinalIgnoreCase) != 0)
                    throw new XmlException("Invalid parameter file (root element is not <ixnemex>).");

                string fingerprint = xmlLoader.Root.Attribute("finger-print")?.Value;
                // A missing attribute gives null, which never compares equal, so the file is
                // rejected without any report.
                if (string.Compare(FingerPrint.ToString(), fingerprint, StringComparison.InvariantCultureIgnoreCase) != 0)
                {
                    return null;
                }

                XElement communicationSettings = xmlLoader.Root.Element("communication");
                if (communicationSettings == null)
                    throw new XmlException("Invalid parameter file (<communication> element is missing).");

                XElement parametersInfo = communicationSettings.Element("parameters");
                if (parametersInfo != null)
                {
                    var ParameterList = from parameter in parametersInfo.Elements("parameter")
                                        select parameter;

                    foreach (XElement parameter in ParameterList)
                    {
                        string paramname = XmlUtility.ParseString(parameter, "name");
                        // Enum.Parse is case-sensitive and reads back the names Save writes for
                        // DataType and Flags.
                        ParameterType paramtype = (ParameterType)Enum.Parse(typeof(ParameterType), XmlUtility.ParseString(parameter, "type"));
                        byte paramformat = LeProtParameterInfo.ParseFormat(XmlUtility.ParseString(parameter, "format"));
                        int paramvsize = XmlUtility.ParseInt(parameter, "value_size");

                        XElement indextag = parameter.Element("index");
                        int groupId = XmlUtility.ParseInt(indextag, "group");
                        int paramId = XmlUtility.ParseInt(indextag, "parameter");

                        DfFlags paramflags = (DfFlags)Enum.Parse(typeof(DfFlags), XmlUtility.ParseString(parameter, "flags"));
                        byte accessreadlevel = XmlUtility.ParseByte(parameter, "accessread", false);
                        byte accesswritelevel = XmlUtility.ParseByte(parameter, "accesswrite", false);
                        // Limits of unsigned types may be stored negative; EnsureCorrectSign maps
                        // them into the type's range.
                        double? minvalue = EnsureCorrectSign(XmlUtility.ParseDouble(parameter, "minvalue", false), paramtype);
                        double? maxvalue = EnsureCorrectSign(XmlUtility.ParseDouble(parameter, "maxvalue", false), paramtype);
                        double? defaultvalue = EnsureCorrectSign(XmlUtility.ParseDouble(parameter, "defaultvalue", false), paramtype);
                        uint? scale = XmlUtility.ParseUInt(parameter, "scaling", false);
                        bool bcdencoded = XmlUtility.ParseBool(parameter, "bcdencoded", false);

                        LeProtParameterInfo newparameter = new LeProtParameterInfo(paramname, new ParameterIndex(groupId, paramId), paramtype, paramformat, paramvsize, paramflags, accessreadlevel, accesswritelevel, minvalue, maxvalue, defaultvalue, scale, bcdencoded);
                        // Each new Id is compared with all earlier ones; the first duplicate
                        // discards the whole load without a report.
                        if (parameters.Any(p => p.Id == newparameter.Id))
                        {
                            // Duplicate ids!
                            return null;
                        }

                        parameters.Add(newparameter);
                    }
                }

                result = parameters.ToArray();
            }
            catch (Exception ex)
            {
                Error.Instance.Report(ex);
            }


            return result;
        }

        /// <summary>
        /// For an unsigned type, a negative value is reinterpreted as the two's-complement bits of
        /// the type's width. E.g. UChar with -1 gives 255 and UShort with -2 gives 65534. Signed
        /// types, non-negative values and sizes other than 1, 2, 4 or 8 pass through unchanged.
        /// </summary>
        private static double? EnsureCorrectSign(double? value, ParameterType type)
        {
            if (!value.HasValue)
                return null;

            if (value >= 0 || !type.IsUnsigned())
                return value;
            // Convert.ToInt64 rounds any fraction before the bits are masked.
            ulong val = (ulong)Convert.ToInt64(value);
            switch (type.GetSizeInBytes())
            {
                case 1:
                    return val & 0xFF;
                case 2:
                    return val & 0xFFFF;
                case 4:
                    return val & 0xFFFFFFFF;
                case 8:
                    return val;
                default:
                    return value;
            }
        }

        internal static void Save(string xmlFileName, string ixnemexInfo, LeProtParameterInfo[] parameters)
        {
            try
            {
                XElement ixnemexInfoXml = null;
                if (!string.IsNullOrEmpty(ixnemexInfo))
                {
                    // ixnemexInfo is a run of "key=value" entries separated by NUL. Entries that
                    // do not split into exactly two non-empty parts are skipped.
                    string[] info = ixnemexInfo.Split(new string[] { "\0" }, StringSplitOptions.RemoveEmptyEntries);
                    ixnemexInfoXml = new XElement("lodaminfo");
                    foreach (string item in info)
                    {
                        // E.g. "a=b=c" splits into three parts and is skipped, while "a==b" gives
                        // two parts and is kept.
                        string[] keyvalue = item.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                        if (keyvalue.Length == 2)
                        {
                            XElement infoValue = new XElement("infoitem");
                            infoValue.SetAttributeValue("id", keyvalue[0]);
                            infoValue.SetValue(keyvalue[1]);
                            ixnemexInfoXml.Add(infoValue);
                        }
                    }
                }

                XElement parameterInfo = new XElement("parameters");
                for (int pi = 0; pi < parameters.Length; ++pi)
                {
                    LeProtParameterInfo ixnemexParameter = parameters[pi];
                    XElement param = new XElement("parameter");
                    param.Add(new XElement("name", ixnemexParameter.Id));
                    param.Add(new XElement("type", ixnemexParameter.DataType));
                    param.Add(new XElement("format", LeProtParameterInfo.GetFormat(ixnemexParameter.Format)));
                    param.Add(new XElement("value_size", ixnemexParameter.Size));
                    param.Add(new XElement("flags", ixnemexParameter.Flags));
                    param.Add(new XElement("accessread", ixnemexParameter.AccessLevelRead));
                    param.Add(new XElement("accesswrite", ixnemexParameter.AccessLevelWrite));
                    // The limits are saved raw, as the device sent them, because Load scales them
                    // again: multiplied by the divisor the constructor applied.
                    var divisor = Math.Round(1 / LeProtParameterInfo.ScaleValueIfNeeded(1, ixnemexParameter.Format, ixnemexParameter.DataType, ixnemexParameter.Scaling).Value);
                    // E.g. if ScaleValueIfNeeded maps 1 to 0.01 for this format, divisor is 100
                    // and a MinValue of 2.5 is written as 250. Math.Round removes the error of
                    // taking the reciprocal.
                    if (ixnemexParameter.MinValue.HasValue)
                        param.Add(new XElement("minvalue", ixnemexParameter.MinValue * divisor));
                    if (ixnemexParameter.MaxValue.HasValue)
                        param.Add(new XElement("maxvalue", ixnemexParameter.MaxValue * divisor));
                    if (ixnemexParameter.DefaultValue.HasValue)
                        param.Add(new XElement("defaultvalue", ixnemexParameter.DefaultValue));
                    if (ixnemexParameter.Scaling.HasValue)
                        param.Add(new XElement("scaling", ixnemexParameter.Scaling));
                    if (ixnemexParameter.BcdEncoded)
                        param.Add(new XElement("bcdencoded", ixnemexParameter.BcdEncoded));
                    XElement index = new XElement("index");
                    index.Add(new XElement("group", ixnemexParameter.Index.Group));
                    index.Add(new XElement("parameter", ixnemexParameter.Index.Parameter));
                    param.Add(index);
                    parameterInfo.Add(param);
                }


                // Construct settings part
                XElement settings = new XElement("communication"
                                                        , ixnemexInfoXml
                                                        , parameterInfo);



                // ixnemexInfoXml may be null; XElement skips null content, so the file then has no
                // <lodaminfo> and LoadIxnemexInfo returns an empty dictionary for it.
                XElement ixnemex = new XElement("ixnemex", new XAttribute("finger-print", FingerPrint.ToString()), settings);
                

                XDocument toSave = new XDocument(new XDeclaration("1.0", "utf-8", "true"), ixnemex);
                toSave.Save(xmlFileName);
            }
            catch (Exception ex)
            {
                // Unlike the loaders, Save reports and then rethrows as a CommunicationException
                // carrying only the message.
                Error.Instance.Report(ex);
                throw new CommunicationException(ex.Message);
            }
        }
    }
}
