/*
 * Stand-in for the engine's networking layer (UnityEngine.Networking): whether this machine is the
 * server, and the writer and reader that carry an entity state's fields from one copy to another.
 * Game objects travel by their identity and read back as the same live object.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>
        /// The host is the server.
        /// </summary>
        public static bool active => true;
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;

        public NetworkWriter()
        {
            writer = new BinaryWriter(stream);
        }

        public void Write(bool value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);

        public void Write(Vector3 value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        /// <summary>
        /// A missing or destroyed object is written as identity 0.
        /// </summary>
        public void Write(GameObject value) => writer.Write(value ? value.id : 0);

        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;

        public NetworkReader(byte[] buffer)
        {
            reader = new BinaryReader(new MemoryStream(buffer));
        }

        public bool ReadBoolean() => reader.ReadBoolean();
        public float ReadSingle() => reader.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

        public GameObject ReadGameObject()
        {
            int id = reader.ReadInt32();
            return Loop.objects.FirstOrDefault(candidate => candidate.id == id && candidate);
        }
    }
}
