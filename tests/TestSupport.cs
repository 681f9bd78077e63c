/*
 * What the tests share: the client configuration file that ships with the library, task and group
 * contracts as a caller makes them, and a bounded wait for what the service does in the background.
 */
using System;
using System.Diagnostics;
using System.Threading;
using BraroTec.ProcessingService.Service.DataContracts;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.Enums;
using Xunit;

namespace BraroTec.ProcessingService.Tests
{
    internal static class TestSupport
    {
        public const string ConfigurationPath = "ProcessingServiceClient.config";

        public static TaskCreationContract Resize(int width, TaskPriority priority = TaskPriority.Normal, params int[] dependencies)
        {
            return new TaskCreationContract
            {
                Priority = priority,
                Parameters = new ResizingTaskParameters { Width = width, Height = 100 },
                Dependencies = new TaskDependencyCreationContract(true, dependencies)
            };
        }

        public static GroupCreationContract Group(string tag)
        {
            return new GroupCreationContract { DisplayName = "Group " + tag, Tag = tag };
        }

        private static readonly object RegistrationLock = new object();

        /// <summary>
        /// Creates a client or opens a stand-in. Both register types with the shared resolver, which
        /// is not safe from several threads at once, and the test classes run side by side.
        /// </summary>
        public static T OneAtATime<T>(Func<T> create)
        {
            lock (RegistrationLock)
            {
                return create();
            }
        }

        public static void WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }
    }
}
