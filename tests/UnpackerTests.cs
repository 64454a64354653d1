/*
 * UnpackEventData is expected to give null for text that is not XML, a MethodName with only two
 * tokens, a Type other than Entry or Exit, and a root with no children. The collection is expected
 * to keep the first unpacker added for a type name and to find it by layer name.
 */
namespace Agilent.TMFramework.InstrumentIO.Tracing.Tests
{
    using Xunit;

    public class UnpackerTests
    {
        [Theory]
        [InlineData("not xml")]
        [InlineData("<TraceEvent><Call><Method MethodName=\"Agilent VISA:viRead\" Type=\"Entry\"/></Call></TraceEvent>")]
        [InlineData("<TraceEvent><Call><Method MethodName=\"Agilent VISA:visa32:viRead\" Type=\"Begin\"/></Call></TraceEvent>")]
        [InlineData("<TraceEvent/>")]
        public void UnpackEventDataGivesNullForUnreadableEvent(string esEvent)
        {
            Assert.Null(new VisaSiclUnpacker().UnpackEventData(esEvent));
        }

        [Fact]
        public void CollectionKeepsOneUnpackerForEachTypeName()
        {
            UnpackerCollection unpackers = new UnpackerCollection();
            VisaSiclUnpacker first = new VisaSiclUnpacker();
            unpackers.Add(first);
            // A second unpacker of the same type is expected to be ignored, leaving first in
            // place; "Agilent GPIB" is expected to find none.
            unpackers.Add(new VisaSiclUnpacker());

            Assert.Single(unpackers);
            Assert.Same(first, unpackers.GetUnpackerFor("Agilent SICL top"));
            Assert.Null(unpackers.GetUnpackerFor("Agilent GPIB"));
        }
    }
}
