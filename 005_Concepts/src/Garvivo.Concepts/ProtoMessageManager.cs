/*
 * Routes every protobuf-net read and write through one static TypeModel. SetTypeModel must run
 * before any other call, or each method throws InvalidOperationException from ValidateModelSet.
 * Each operation breaks into an attached debugger when it throws and then rethrows the same
 * exception. The length-prefixed pair writes and reads records that are each preceded by their
 * length.
 */
using System;
using System.Diagnostics;
using System.IO;
using ProtoBuf;
using ProtoBuf.Meta;

namespace Garvivo.Concepts
{
    public static class ProtoMessageManager
    {
        /// <summary>
        /// Replaces the model for every later call in the process. Passing null makes later calls
        /// throw.
        /// </summary>
        public static void SetTypeModel(TypeModel model)
        {
            _typeModel = model;
        }

        public static void Serialize<TType>(Stream stream, TType data)
        {
            ValidateModelSet();

            try
            {
                _typeModel.Serialize(stream, data);
            }
            catch
            {
                if (Debugger.IsAttached) { Debugger.Break(); }

                // A bare throw keeps the original exception and stack trace for the caller.
                throw;
            }
        }

        public static TType Deserialize<TType>(Stream stream)
        {
            ValidateModelSet();

            try
            {
                // A null value asks the model to create a new TType instance.
                return (TType)_typeModel.Deserialize(stream, null, typeof(TType));
            }
            catch
            {
                if (Debugger.IsAttached) { Debugger.Break(); }

                throw;
            }
        }

        public static void SerializeWithLengthPrefix<TType>(Stream stream, TType value, PrefixStyle prefixStyle, int fieldNumber)
        {
            ValidateModelSet();

            try
            {
                _typeModel.SerializeWithLengthPrefix(stream, value, typeof(TType), prefixStyle, fieldNumber);
            }
            catch
            {
                if (Debugger.IsAttached) { Debugger.Break(); }

                throw;
            }
        }

        /// <summary>
        /// value may be an existing instance to read into. prefixStyle and fieldNumber must match
        /// the ones used by SerializeWithLengthPrefix.
        /// </summary>
        public static TType DeserializeWithLengthPrefix<TType>(Stream stream, TType value, PrefixStyle prefixStyle, int fieldNumber)
        {
            ValidateModelSet();

            try
            {
                return (TType)_typeModel.DeserializeWithLengthPrefix(stream, value, typeof(TType), prefixStyle, fieldNumber);
            }
            catch
            {
                if (Debugger.IsAttached) { Debugger.Break(); }

                throw;
            }
        }

        private static void ValidateModelSet()
        {
            if (_typeModel is null)
            {
                throw new InvalidOperationException("TypeModel must be set before protobuf (de)serialization is performed.");
            }
        }

        /// <summary>
        /// The only state in the class, shared by all callers.
        /// </summary>
        private static TypeModel _typeModel;
    }
}
