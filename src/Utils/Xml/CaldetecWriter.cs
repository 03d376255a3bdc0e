/*
 * Writes a Caldetec model as XML to a file path, using plain names or the short-name overrides
 * depending on a boolean setting. If serialization throws, the error is logged and the model is
 * scanned for corrupted values. When some are found, their sanitized values are written into the
 * model in place and serialization is tried once more; otherwise the original exception is
 * rethrown.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using PeltaRo.Logging;
using PeltaRo.Model;
using PeltaRo.Settings;

namespace PeltaRo.Utils.Xml
{
    internal class CaldetecWriter
    {
        private Caldetec _caldetec;
        private string _output;

        public CaldetecWriter(Caldetec Caldetec, string _output)
        {
            this._caldetec = Caldetec;
            this._output = _output;
        }

        public void Write()
        {
            // The serializer is built outside the try, so failures reading the setting or building
            // it are neither logged nor retried here.
            var xmlSerializer = GetXmlSerializer();

            try
            {
                Serialize(xmlSerializer, _caldetec, _output);
            }
            catch(Exception ex)
            {
                LogManager.Instance.Log(new Message(Severity.Error, "Exception"), ex);
                var report = SanitizingXmlSerializer.CheckModelForCorruption<Caldetec>(_caldetec);

                if (report.HasCorruption)
                {
                    try
                    {
                        LogManager.Instance.Log(new Message(Severity.Info, "Attempt_to_fix_some_corrupted_chars_into_the_model"));
                        foreach (var corrupted in report.CorruptedProperties)
                        {
                            // Each sanitized value is set on the object holding it, so the
                            // caller's model stays changed even if the retry fails.
                            corrupted.Property.SetValue(corrupted.TargetObject, corrupted.SanitizedValue);
                        }

                        // The retry reuses the serializer and path, and StreamWriter overwrites
                        // any partial file left by the first attempt.
                        Serialize(xmlSerializer, _caldetec, _output);
                        LogManager.Instance.Log(new Message(Severity.Info, "Serialization_done"));
                    }
                    catch(Exception ex2)
                    {
                        LogManager.Instance.Log(new Message(Severity.Critical, "Exception_while_sanitizing_model_for_xml_generation"), ex2);
                        // Rethrows the retry's exception, not the first one.
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }
      
        }

        private void Serialize(XmlSerializer xmlSerializer, object model, string output)
        {
            using (var stream = new StreamWriter(output))
            {
                xmlSerializer.Serialize(stream, model);
            }
        }

        /// <summary>
        /// Built from the model's runtime type, so a subclass of Caldetec is serialized with its
        /// own members.
        /// </summary>
        private XmlSerializer GetXmlSerializer()
        {
            bool obfuscate = SettingsGetter.GetBooleanSetting("obfuscate");

            if (!obfuscate)
            {
                return new XmlSerializer(_caldetec.GetType());
            }

            return new XmlSerializer(_caldetec.GetType(), CaldetecObfuscator.CreateOverridesForCaldetec());
        }
    }
}
