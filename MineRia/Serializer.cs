/*
 * Converts objects to and from byte arrays with BinaryFormatter through an in-memory stream. Both
 * directions turn null input and any failure into null or default results, logging the exception
 * chain through ErrorLog, so callers check the result instead of catching.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace MineRia {
    /// <summary>
    /// This static method class allows object serialization to Byte[] and Deserialization to constructed object.
    /// </summary>
    public static class Serializer {
        /// <summary>
        /// Reconstruct buffer with type attribute T from binary data.
        /// </summary>
        /// <typeparam name="T"> Type object when deserialized</typeparam>
        /// <param name="data">binary serialized object that represents T</param>
        /// <returns>the deserialized object, or default(T) if data is null or on error</returns>
        public static T Deserialize<T>(byte[] data) {
            // A null buffer returns default(T) without logging; that is null for reference types,
            // so it cannot be told apart from a failed read.
            if (data == null) {
                return default(T);
            }
            try {
                using (var stream = new MemoryStream()) {
                    if (stream != null) {
                        stream.Write(data, 0, data.Length);
                        BinaryFormatter formatter = new BinaryFormatter();
                        if (formatter != null) {
                            // Writing left the position at the end; rewinding to 0 lets the
                            // formatter read from the first byte.
                            stream.Position = 0;
                            // A payload of another type fails this cast, is logged and also yields
                            // default(T).
                            return (T)formatter.Deserialize(stream);
                        }
                    }
                }
            }
            catch (Exception ex) {
                ErrorLog.Log("Serializer::Deserialize<T>", ex);
            }
            return default(T);
        }

        /// <summary>
        /// Serialize an object in memory to a byte buffer.
        /// Note that obj can be of a type that doesn't look like T, but we don't call it that
        /// because you must make sure that the object passed, implements the Serializeable
        /// attributes to successfully serialize into a buffer.
        /// </summary>
        /// <typeparam name="T">Like type of object for clarity in serialization.</typeparam>
        /// <param name="obj">object to turn into serialized buffer</param>
        /// <returns>null if error or if object is null, array of bytes if success conversion..</returns>
        public static byte[] Serialize<T>(T obj) {
            if (obj == null) {
                return null;    // Serialization of null represents error, even if it's possibly the true data
            }
            try {
                BinaryFormatter formatter = new BinaryFormatter();
                if (formatter != null) {
                    using (MemoryStream stream = new MemoryStream()) {
                        if (stream != null) {
                            formatter.Serialize(stream, obj);
                            // ToArray copies only the bytes written, not the stream's whole
                            // internal buffer.
                            return stream.ToArray();
                        }
                    }
                }

            }
            catch (Exception ex) {
                // Types that are not serializable throw inside Serialize and end up here, giving
                // null.
                ErrorLog.Log("Serializer::Serialize", ex);
            }
            return null;
        }
    }

}
