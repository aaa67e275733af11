using System;
using Ixnemex.Core.Data;
using Microsoft.Extensions.Logging;
using Ixnemex.Common.Logging;
using System.Threading;

namespace ObbeNia
{
    /// <summary>
    ///     Extensions giving easy read and write access without writing code for making ValueInfo objects and so on.
    /// </summary>
    public static class DeviceExtensions
    {
        private static readonly ILogger _log = ApplicationLogging.CreateLogger("Log.ObbeNia.Device");

        /// <summary>
        ///     Connects and initializes the loaded IxnemexDevice and ensures it is ready for communication.
        /// </summary>
        /// <exception cref="ObbeNia.CommunicationException">Couldn't communicate with the connected device.</exception>
        public static void Connect(this IDevice device, CancellationToken token)
        {
            Connect (device, token, null);
        }

        /// <summary>
        ///     Asynchronous connect and initialize
        /// </summary>
        /// <param name="device"></param>
        /// <param name="token"></param>
        /// <param name="progress"></param>
        public static void Connect(this IDevice device, CancellationToken token, IProgress<int> progress)
        {
            device.Connect(token, progress, null);
        }

        /// <summary>
        ///     Reads the specified parameter.
        /// </summary>
        /// <param name="id">Id of the ValueInfo for the value to read.</param>
        /// <param name="forceRead"></param>
        /// <returns>The value read.</returns>
        /// <exception cref="ObbeNia.CommunicationException">Couldn't communicate with the connected device.</exception>
        public static double ReadValueAsDouble(this IDevice device, String id, bool forceRead = false)
        {
            // A value that is not set becomes a CommunicationException rather than NaN or 0.
            return Device.NullableToDouble(device.ReadValue(id, forceRead)?.ToDouble());
        }

        /// <summary>
        ///     Reads the specified parameter.
        /// </summary>
        /// <param name="id">Name of the ValueInfo for the value to read.</param>
        /// <param name="forceRead"></param>
        /// <returns>The value read.</returns>
        /// <exception cref="ObbeNia.CommunicationException">Couldn't communicate with the connected device.</exception>
        public static string ReadValueAsString(this IDevice device, String id, bool forceRead = false)
        {
            return device.ReadValue(id, forceRead)?.ToString() ?? throw new CommunicationException("String value not set.");
        }

        /// <summary>
        ///     Reads the specified parameter.
        /// </summary>
        /// <param name="valueInfo">ValueInfo for the value to read.</param>
        /// <param name="forceRead"></param>
        /// <returns>The value read.</returns>
        /// <exception cref="ObbeNia.CommunicationException">Couldn't communicate with the connected device.</exception>
        public static double ReadValueAsDouble(this IDevice device, ValueInfo valueInfo, bool forceRead = false)
        {
            return Device.NullableToDouble(device.ReadValue(valueInfo, forceRead)?.ToDouble());
        }

        /// <summary>
        ///     Reads the specified parameter.
        /// </summary>
        /// <param name="parameter">ValueInfo for the value to read.</param>
        /// <param name="forceRead"></param>
        /// <returns>The value read.</returns>
        /// <exception cref="ObbeNia.CommunicationException">Couldn't communicate with the connected device.</exception>
        public static string ReadValueAsString(this IDevice device, ValueInfo parameter, bool forceRead = false)
        {
            return device.ReadValue(parameter, forceRead)?.ToString() ?? throw new CommunicationException("String value not set.");
        }

        /// <summary>
        ///     Reads the specified parameter.
        /// </summary>
        /// <param name="id">Name of the ValueInfo for the value to read.</param>
        /// <param name="forceRead"></param>
        /// <returns>The value read.</returns>
        /// <exception cref="ObbeNia.CommunicationException">Couldn't communicate with the connected device.</exception>
        public static Value ReadValue(this IDevice device, String id, bool forceRead)
        {
            // The ValueInfo lookup may give null. That null is handed on to ReadValues without a
            // check.
            return device.ReadValue(device.FindValueInfo (id), forceRead);
        }

        /// <summary>
        ///     Reads the specified parameter.
        /// </summary>
        /// <param name="valueInfo">ValueInfo for the value to read.</param>
        /// <param name="forceRead"></param>
        /// <returns>The value read.</returns>
        /// <exception cref="ObbeNia.CommunicationException">Couldn't communicate with the connected device.</exception>
        public static Value ReadValue(this IDevice device, ValueInfo valueInfo, bool forceRead)
        {
            Value[] result = device.ReadValues(new[] { valueInfo }, forceRead);

            // A missing result, or a count other than exactly one, returns null instead of
            // throwing.
            if (result == null || result.Length != 1)
            {
                return null;
            }

            return result[0];
        } 

        /// <summary>
        ///     Reads the specified parameter.
        /// </summary>
        /// <param name="ids">Names of the ValueInfo for the value to read.</param>
        /// <param name="forceRead"></param>
        /// <returns>The values read.</returns>
        /// <exception cref="ObbeNia.CommunicationException">Couldn't communicate with the connected device.</exception>
        public static double[] ReadValuesAsDouble(this IDevice device, String[] ids, bool forceRead = false)
        {
            // Ids that cannot be found stay null in the array. Only the string variant logs them.
            ValueInfo[] parameters = new ValueInfo[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                parameters[i] = device.FindValueInfo(ids[i]);
            }
            return device.ReadValuesAsDouble(parameters, forceRead);
        }

        /// <summary>
        ///     Reads the specified parameter.
        /// </summary>
        /// <param name="ids">ValueInfo for the value to read.</param>
        /// <param name="forceRead"></param>
        /// <returns>The values read.</returns>
        /// <exception cref="ObbeNia.CommunicationException">Couldn't communicate with the connected device.</exception>
        public static string[] ReadValuesAsString(this IDevice device, String[] ids, bool forceRead = false)
        {
            ValueInfo[] parameters = new ValueInfo[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                parameters[i] = device.FindValueInfo(ids[i]);
                if (parameters[i] == null)
                {
                    _log.LogError($"ReadValuesAsString: Got no ValueInfo for {ids[i] ?? "null"}.");
                }
            }

            return device.ReadValuesAsString(parameters, forceRead);
        }

        /// <summary>
        ///     Reads the specified parameter.
        /// </summary>
        /// <param name="valueInfos">ValueInfo for the value to read.</param>
        /// <param name="forceRead"></param>
        /// <returns>The values read.</returns>
        /// <exception cref="ObbeNia.CommunicationException">Couldn't communicate with the connected device.</exception>
        public static double[] ReadValuesAsDouble(this IDevice device, ValueInfo[] valueInfos, bool forceRead = false)
        {
            double[] values = new double[valueInfos.Length];
            Value[] result = device.ReadValues(valueInfos, forceRead);

            // The result must line up one-to-one with the requested ValueInfos, or the whole read
            // fails.
            if (result == null || values.Length != result.Length)
            {
                throw new CommunicationException("Not all parameter values could be read.");
            }

            for (int i = 0; i < valueInfos.Length; i++)
            {
                // Any single value that is not set makes the whole batch throw.
                values[i] = Device.NullableToDouble(result[i]?.ToDouble());
            }

            return values;
        }

        /// <summary>
        ///     Reads the specified parameter.
        /// </summary>
        /// <param name="valueInfos">ValueInfo for the value to read.</param>
        /// <param name="forceRead"></param>
        /// <returns>The values read.</returns>
        /// <exception cref="ObbeNia.CommunicationException">Couldn't communicate with the connected device.</exception>
        public static string[] ReadValuesAsString(this IDevice device, ValueInfo[] valueInfos, bool forceRead = false)
        {
            // Logged before the length is read, so a call with null is still recorded before the
            // NullReferenceException on the next line.
            _log.LogDebug($"ReadValuesAsString called (valueInfos={(valueInfos != null ? valueInfos.Length + " elements" : "null")}, forceRead={forceRead}");
            string[] values = new string[valueInfos.Length];
            Value[] result = device.ReadValues(valueInfos, forceRead);
            _log.LogDebug($"ReadValuesAsString: Got parameterValues with {(result != null ? result.Length.ToString() : "null")} elements.");

            if (result == null || values.Length != result.Length)
            {
                throw new CommunicationException("Not all parameter values could be read.");
            }

            for (int i = 0; i < valueInfos.Length; i++)
            {
                if (result[i] == null)
                {
                    _log.LogError($"ReadValuesAsString: parameterValues[{i}] is null.");
                    throw new CommunicationException("Not all parameter values could be read.");
                }
                values[i] = result[i].ToString();
            }
            return values;
        }

        /// <summary>
        ///     Reads the value from the device for the specified parameters.
        /// </summary>
        /// <param name="ids">The parameters to read</param>
        /// <returns>The values for the specified parameters.</returns>
        public static Value[] ReadValues(this IDevice device, String[] ids, bool forceRead)
        {
            ValueInfo[] parameters = new ValueInfo[ids.Length];

            for (int i = 0; i < ids.Length; i++)
            {
                parameters[i] = device.FindValueInfo(ids[i]);
            }

            return device.ReadValues(parameters, forceRead);
        }

        /// <summary>
        ///     Reads all values sequentially and ignores readonly.
        /// </summary>
        /// <returns></returns>
        public static Value[] ReadAllValues(this IDevice device, bool forceRead, IProgress<int> progress = null)
        {
            // The forceRead argument is ignored; this always reads from the device.
            return device.ReadValues(device.ValueInfoList, true, progress);
        }

        /// <summary>
        ///     Writes a value directly to a valueinfos.
        /// </summary>
        /// <param name="id">Name of the valueinfo to write.</param>
        /// <param name="value">Value to write.</param>
        /// <exception cref="ObbeNia.CommunicationException">Couldn't communicate with the connected device.</exception>
        /// <exception cref="ObbeNia.OutOfRangeException">The value to write is outside of limits for the parameter.</exception>
        public static void WriteValue(this IDevice device, String id, object value)
        {
            // Only a boxed double or a string is accepted. An int, a float or null falls through
            // to the generic exception.
            if (value is double)
            {
                device.WriteValue(device.CreateValueObject(id, (double)value));
            }
            else if (value is string)
            {
                device.WriteValue(device.CreateValueObject(id, (string) value));
            }
            else
            {
                throw new Exception("Only doubles and strings are supported when writing.");
            }
        }

        /// <summary>
        ///     Writes a value directly to a valueinfos.
        /// </summary>
        /// <param name="id">Name of the valueinfo to write.</param>
        /// <param name="value">Value to write.</param>
        /// <exception cref="ObbeNia.CommunicationException">Couldn't communicate with the connected device.</exception>
        /// <exception cref="ObbeNia.OutOfRangeException">The value to write is outside of limits for the parameter.</exception>
        public static void WriteValueAsDouble(this IDevice device, String id, double value)
        {
            device.WriteValue(device.CreateValueObject(id, value));
        }

        /// <summary>
        ///     Writes a value directly to a valueinfos.
        /// </summary>
        /// <param name="id">Name of the valueinfo to write.</param>
        /// <param name="value">Value to write.</param>
        /// <exception cref="ObbeNia.CommunicationException">Couldn't communicate with the connected device.</exception>
        /// <exception cref="ObbeNia.OutOfRangeException">The value to write is outside of limits for the parameter.</exception>
        public static void WriteValueAsString(this IDevice device, String id, String value)
        {
            device.WriteValue(device.CreateValueObject(id, value));
        }

        /// <summary>
        ///     Writes a value directly to a valueinfos.
        /// </summary>
        /// <param name="valueInfo">Valueinfo to write.</param>
        /// <param name="value">Value to write.</param>
        /// <exception cref="ObbeNia.CommunicationException">Couldn't communicate with the connected device.</exception>
        /// <exception cref="ObbeNia.OutOfRangeException">The value to write is outside of limits for the parameter.</exception>
        public static void WriteValueAsDouble(this IDevice device, ValueInfo valueInfo, double value)
        {
            // The id is looked up again on the device, so the ValueInfo the device returns for
            // that id is the one written, not necessarily the one passed in.
            device.WriteValue(device.CreateValueObject(valueInfo.Id, value));
        }

        /// <summary>
        ///     Writes a value directly to a valueinfos.
        /// </summary>
        /// <param name="valueInfo">Valueinfo to write.</param>
        /// <param name="value">Value to write.</param>
        /// <exception cref="ObbeNia.CommunicationException">Couldn't communicate with the connected device.</exception>
        /// <exception cref="ObbeNia.OutOfRangeException">The value to write is outside of limits for the parameter.</exception>
        public static void WriteValueAsString(this IDevice device, ValueInfo valueInfo, String value)
        {
            device.WriteValue(device.CreateValueObject(valueInfo.Id, value));
        }

        /// <summary>
        ///     Writes the listed values back to the device.
        /// </summary>
        /// <param name="value">Value to write back to the Device.</param>
        public static void WriteValue(this IDevice device, Value value)
        {
            // Goes through the overload that passes no progress reporter.
            device.WriteValues(new Value[]{value});
        }

        /// <summary>
        ///     Writes all the listed values back to the device
        /// </summary>
        /// <param name="values">Values to write back.</param>
        public static void WriteValues(this IDevice device, Value[] values)
        {
            device.WriteValues(values, null);
        }

        private static Value CreateValueObject(this IDevice device, ValueInfo valueInfo, double value)
        {
            return device.CreateValueObject(valueInfo, value);
        }

        private static Value CreateValueObject(this IDevice device, ValueInfo valueInfo, string value)
        {
            return device.CreateValueObject(valueInfo, value);
        }

        private static Value CreateValueObject (this IDevice device, String id, double value)
        {
            return device.CreateValueObject (device.FindValueInfo (id), value);
        }

        private static Value CreateValueObject(this IDevice device, String id, string value)
        {
            return device.CreateValueObject(device.FindValueInfo(id), value);
        }
    }
}
