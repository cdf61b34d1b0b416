/*
 * Round-trips one object graph through each ISerializer and checks that derived runtime types, a
 * run referenced from two places, spectrum arrays and domain objects come back intact. NewResult
 * builds the graph, Serializers supplies one serializer per theory case, and the DataContract
 * classes declare which members are written. A second test writes plain XML and checks that reads
 * failing under two other serializers still leave the stream readable by the XML serializer.
 */
namespace SelvaTor.Tests.Core
{
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using SelvaTor.Core;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Serialization;
    using Xunit;

    /// <summary>
    /// IsReference makes the serializers write an object once and refer back to it, which is what
    /// lets Reference come back as the same instance as Runs[0].
    /// </summary>
    [DataContract(IsReference = true)]
    public class StoredRun : DerivableDataContractReferenceBase
    {
        [DataMember] public string Name { get; set; }
        /// <summary>
        /// Declared as the interface, so a round trip must record the concrete MassSpectrum to
        /// restore it.
        /// </summary>
        [DataMember] public IXYData Data { get; set; }
    }

    [DataContract(IsReference = true)]
    public class CalibratedRun : StoredRun
    {
        [DataMember] public double Offset { get; set; }
    }

    [DataContract(IsReference = true)]
    public class StoredResult : DerivableDataContractReferenceBase
    {
        [DataMember] public List<StoredRun> Runs { get; set; } = new List<StoredRun>();
        [DataMember] public StoredRun Reference { get; set; }
        [DataMember] public MolecularFormula Formula { get; set; }
        [DataMember] public IsotopicProfile Profile { get; set; }
    }

    public class SerializerTests
    {
        private static StoredResult NewResult()
        {
            var run = new CalibratedRun
            {
                Name = "run 1",
                Offset = 0.25,
                Data = new MassSpectrum(new[] { 100.0, 100.5 }, new[] { 10.0, 20.0 }) { StartRT = 3.5, Level = "1" }
            };
            var profile = new IsotopicProfile(500.25, 2);
            profile[1] = new MSPeak(500.75, 80, 0.01, 12, 1);
            // One CalibratedRun is both in Runs and the Reference, giving the graph a shared node.
            return new StoredResult { Runs = { run }, Reference = run, Formula = new MolecularFormula("C2H6O"), Profile = profile };
        }

        public static IEnumerable<object[]> Serializers()
        {
            yield return new object[] { new XmlSerializer() };
            yield return new object[] { new XmlBinarySerializer() };
            yield return new object[] { new GzipXmlSerializer() };
            yield return new object[] { new GzipXmlBinarySerializer() };
            yield return new object[] { new BsonSerializer() };
        }

        [Theory]
        [MemberData(nameof(Serializers))]
        public void SavedGraphsComeBackWithTheirDerivedTypesAndSharedInstances(ISerializer serializer)
        {
            var stream = new MemoryStream();
            serializer.Serialize(stream, NewResult());
            // Serialize leaves the position at the end; rewinding lets Deserialize read from the
            // start.
            stream.Position = 0;

            var result = serializer.Deserialize<StoredResult>(stream);

            var run = Assert.IsType<CalibratedRun>(result.Runs[0]);
            Assert.Same(run, result.Reference);
            Assert.Equal(0.25, run.Offset);
            var spectrum = Assert.IsType<MassSpectrum>(run.Data);
            Assert.Equal(new[] { 100.0, 100.5 }, spectrum.XValues);
            // Lists read back stay lists that can grow.
            spectrum.XValues.Add(101);
            Assert.Equal(3.5, spectrum.StartRT);
            Assert.Equal("C2H6O", result.Formula.MolecularFormulaString);
            Assert.Equal(80, result.Profile[1].Intensity);
            Assert.Equal(500.25, result.Profile.MonoIsotopicMZ);
        }

        [Fact]
        public void AFailedReadLeavesTheStreamForTheNextSerializer()
        {
            var stream = new MemoryStream();
            new XmlSerializer().Serialize(stream, NewResult());
            stream.Position = 0;

            Assert.ThrowsAny<System.Exception>(() => new GzipXmlBinarySerializer().Deserialize<StoredResult>(stream));
            Assert.ThrowsAny<System.Exception>(() => new BsonSerializer().Deserialize<StoredResult>(stream));
            // No rewind here: this read only works if both failed reads left the stream position
            // where they found it.
            Assert.Equal("run 1", new XmlSerializer().Deserialize<StoredResult>(stream).Runs[0].Name);
        }
    }
}
