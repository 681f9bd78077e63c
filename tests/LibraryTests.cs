/*
 * The library's parts that need no service: the resolver with the registrations that the client's
 * channel factory makes, the contracts' validation and the callback queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using BraroTec.ProcessingService.Service;
using BraroTec.ProcessingService.Service.Client;
using BraroTec.ProcessingService.Service.DataContracts;
using BraroTec.ProcessingService.Service.Proxy;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using BraroTec.ProcessingService.TaskDefinitions.Utils;
using Xunit;

namespace BraroTec.ProcessingService.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void ResolverTypesRegisteredValuesWhereABaseOrObjectIsDeclared()
        {
            // Building the channel factory registers the library's types with the shared resolver;
            // the factory itself is discarded, and OneAtATime keeps this registration from
            // overlapping with other test classes.
            TestSupport.OneAtATime(() => new ProcessingServiceClientChannelFactory(new ProcessingServiceCallbackClient(null), TestSupport.ConfigurationPath));

            // The declared type is the base TaskParameters, so the derived type must be written
            // through the resolver for the read to give back a ResizingTaskParameters.
            ResizingTaskParameters parameters = Assert.IsType<ResizingTaskParameters>(
                RoundTrip<TaskParameters>(new ResizingTaskParameters { Width = 640, Height = 480 }));
            Assert.Equal(480, parameters.Height);
            // With object as the declared type, reading back succeeds only if the resolver maps
            // the written type name back to a registered type.
            Stack stack = Assert.IsType<Stack>(RoundTrip<object>(new Stack { Items = new List<string> { "a", "b" } }));
            Assert.Equal(new[] { "a", "b" }, stack.Items);
            // TaskInfo lies in the registered assembly but is not marked as a task value.
            Assert.Throws<SerializationException>(() => RoundTrip<object>(new TaskInfo()));
        }

        [Fact]
        public void ValidationFailsWithItsMessageOnAnEmptyField()
        {
            Assert.False(new TaskCreationContract().Validate(out string taskMessage));
            Assert.Equal("Task parameters can not be null.", taskMessage);
            // The tag is a single space, so validation treats whitespace as empty, and the message
            // is trimmed before the comparison.
            Assert.False(new GroupCreationContract { DisplayName = "Group", Tag = " " }.Validate(out string groupMessage));
            Assert.Equal("Tag cannot be null or empty.", groupMessage.Trim());
        }

        [Fact]
        public void QueueHandsItemsToItsConsumerInOrder()
        {
            List<int> consumed = new List<int>();
            // The consumer sets this after item 99, the last one produced, so the test can block
            // instead of polling.
            ManualResetEventSlim done = new ManualResetEventSlim();
            AsyncProducerConsumerQueue<int> queue = new AsyncProducerConsumerQueue<int>(item =>
            {
                // The delay varies from 0 to 2 ms per item (item 5 sleeps 2 ms), so uneven
                // consumer timing would show up as a reordered list.
                Thread.Sleep(item % 3);
                consumed.Add(item);
                if (item == 99)
                {
                    done.Set();
                }
            }, false);

            for (int item = 0; item < 100; item++)
            {
                queue.Produce(item);
            }

            // The ten-second bound makes the test fail rather than hang if the consumer stalls.
            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(Enumerable.Range(0, 100), consumed);
        }

        private static T RoundTrip<T>(T value)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T),
                new DataContractSerializerSettings { DataContractResolver = ManualDataContractResolver.Instance });
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                // Rewinding is needed because ReadObject reads from the current position, which is
                // at the end after writing.
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }
    }
}
