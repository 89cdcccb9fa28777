/*
 * Serializes and deserializes cloud payloads with a protobuf-net TypeModel, which SetTypeModel
 * must install before either call is used. Deserialize writes the exception and any inner
 * exception to Trace and then rethrows it unchanged, so callers such as the login handlers still
 * see the failure.
 */
using ProtoBuf;
using ProtoBuf.Meta;
using System;
using System.Diagnostics;
using System.IO;

namespace Garvivo.CloudClient
{
    public static class CloudSerializationManager
    {
        private static TypeModel _protoBufModel;

        public static void SetTypeModel(TypeModel model)
        {
            _protoBufModel = model;
        }

        public static void Serialize(Stream stream, object value)
        {
            _protoBufModel.Serialize(stream, value);
        }

        public static T Deserialize<T>(Stream stream)
        {
            try
            {
                return (T)_protoBufModel.Deserialize(stream, null, typeof(T));
            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception during deserialization: " + e.Message + ": " + e.StackTrace);
                if (e.InnerException != null)
                {
                    Trace.WriteLine("Inner exception: " + e.InnerException.Message + ": " + e.InnerException.StackTrace);
                }
                throw;
            }
        }
    }
}
