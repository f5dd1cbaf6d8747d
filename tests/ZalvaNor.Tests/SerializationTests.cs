/*
 * Round-trips a class with many member kinds through GenericSerializer in the plain format and in
 * the format with names, and checks that a reader built for an older class can read named data
 * written from a newer one with an extra member. SerializationSample covers ints, non-ASCII
 * strings, doubles, UTC dates, versions, vectors, transforms, lists and dictionaries;
 * SerializationSampleNewer and SerializationSampleOlder share indices 0 and 2 and differ in index
 * 1.
 */
using System;
using System.Collections.Generic;
using ZalvaNor.Math;
using ZalvaNor.Serialization;
using Xunit;

namespace ZalvaNor.Tests
{
    [SerializeClass(2)]
    public class SerializationSample
    {
        [Serialize(0)] public int Id;
        [Serialize(1)] public string Name;
        [Serialize(2)] public double Score;
        [Serialize(3)] public DateTime When;
        [Serialize(4)] public SerializableVersion Version;
        [Serialize(5)] public Vector3 Offset;
        [Serialize(6)] public Transform Pose;
        [Serialize(7)] public List<string> Tags;
        [Serialize(8)] public Dictionary<string, int> Counts;
    }

    /// <summary>The same class as a newer sender has it: one member more, in the middle.</summary>
    [SerializeClass(3)]
    public class SerializationSampleNewer
    {
        [Serialize(0)] public int Id;
        [Serialize(1)] public List<Vector3> Path;
        [Serialize(2)] public string Name;
    }

    /// <summary>
    /// Has no member at index 1, so in data from SerializationSampleNewer the Path list is a member
    /// this reader does not know.
    /// </summary>
    [SerializeClass(2)]
    public class SerializationSampleOlder
    {
        [Serialize(0)] public int Id;
        [Serialize(2)] public string Name;
    }

    public class SerializationTests
    {
        private static SerializationSample MakeSample()
        {
            var pose = new Transform();
            pose.SetTRS(new Vector3(1f, 2f, 3f), Quaternion.RotationEuler(new Vector3(0f, 30f, 0f)), new Vector3(1f, 2f, 1f));
            return new SerializationSample
            {
                Id = -42,
                Name = "Hello Wörld",
                Score = 12.5,
                When = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc),
                Version = new SerializableVersion(1, 2, 3),
                Offset = new Vector3(0.5f, -1f, 90f),
                Pose = pose,
                Tags = new List<string> { "a", "bc" },
                Counts = new Dictionary<string, int> { { "x", 1 }, { "y", 2 } }
            };
        }

        /// <summary>
        /// Pose is compared only by its Y position, Euler Y and scale Y, to 4 or 3 decimal places,
        /// rather than as a whole object; Offset is compared with the == operator.
        /// </summary>
        private static void AssertSame(SerializationSample expected, SerializationSample actual)
        {
            Assert.Equal(expected.Id, actual.Id);
            Assert.Equal(expected.Name, actual.Name);
            Assert.Equal(expected.Score, actual.Score);
            Assert.Equal(expected.When, actual.When);
            Assert.Equal(expected.Version, actual.Version);
            Assert.True(expected.Offset == actual.Offset);
            Assert.Equal(expected.Pose.Position.Y, actual.Pose.Position.Y, 4);
            Assert.Equal(expected.Pose.EulerRotation.Y, actual.Pose.EulerRotation.Y, 3);
            Assert.Equal(expected.Pose.Scale.Y, actual.Pose.Scale.Y, 4);
            Assert.Equal(expected.Tags, actual.Tags);
            Assert.Equal(expected.Counts, actual.Counts);
        }

        [Fact]
        public void GenericSerializerRoundTripsPlainAndWithNames()
        {
            var manager = new SerializerManager();
            // The serializer is built with the manager and then registered on it; GetSerializer
            // returns the one stored for SerializationSample.
            manager.SetSerializer(new GenericSerializer<SerializationSample>(manager, SerializedType.Unknown));
            var serializer = manager.GetSerializer<SerializationSample>();
            var sample = MakeSample();

            byte[] plain = serializer.SerializeValue(sample);
            // DeserializeValue returns the number of bytes read from offset 0, which must equal
            // the whole buffer, so no bytes are left over.
            Assert.Equal(plain.Length, serializer.DeserializeValue(plain, 0, out var fromPlain));
            AssertSame(sample, fromPlain);

            byte[] named = serializer.SerializeValueWithNames(sample);
            Assert.Equal(named.Length, serializer.DeserializeValueWithNames(named, 0, out var fromNamed));
            AssertSame(sample, fromNamed);
        }

        [Fact]
        public void ReadingWithNamesSkipsAMemberTheReaderDoesNotKnow()
        {
            // Writer and reader use separate managers, as two programs would.
            var writerManager = new SerializerManager();
            var writer = new GenericSerializer<SerializationSampleNewer>(writerManager, SerializedType.Unknown);
            var readerManager = new SerializerManager();
            var reader = new GenericSerializer<SerializationSampleOlder>(readerManager, SerializedType.Unknown);

            byte[] data = writer.SerializeValueWithNames(new SerializationSampleNewer
            {
                Id = 7,
                Path = new List<Vector3> { Vector3.One, Vector3.Backward },
                Name = "after the unknown member"
            });

            // The reader consumes all of data although it has no Path member, and Name still comes
            // out right, so the unknown member's bytes were skipped rather than read as Name.
            Assert.Equal(data.Length, reader.DeserializeValueWithNames(data, 0, out var older));
            Assert.Equal(7, older.Id);
            Assert.Equal("after the unknown member", older.Name);
        }
    }
}
