/*
 * One test a job of ProcessingServiceClient, created as a user creates it (configuration file,
 * host and port), against the processing-service stand-in hosted in this process. The tests of a
 * class run one after another; the classes run side by side, since closing a client takes Mono
 * two minutes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using BraroTec.ProcessingService.Service;
using BraroTec.ProcessingService.Service.Proxy;
using BraroTec.ProcessingService.StandIn;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using BraroTec.ProcessingService.TaskDefinitions.Enums;
using BraroTec.ProcessingService.TaskDefinitions.Events;
using Xunit;
using static BraroTec.ProcessingService.Tests.TestSupport;

namespace BraroTec.ProcessingService.Tests
{
    /// <summary>
    /// Tests ProcessingServiceClient against ProcessingServiceStandIn hosted in this process. Every
    /// test of ClientTests shares one host on port 18733 and one client through the Connection
    /// fixture, so tasks from earlier tests stay in the service. For that reason each test uses its
    /// own application id and tag, and calls ClearQueue first wherever the queue's contents are
    /// asserted. AvailabilityTests, UnavailableServiceTests and DisposeTests each open a host of
    /// their own on ports 18734, 18736 and 18735, so they cannot disturb the shared one. Hosts and
    /// clients are always created through OneAtATime.
    /// </summary>
    public class ClientTests : IClassFixture<ClientTests.Connection>
    {
        private readonly ProcessingServiceClient client;

        public ClientTests(Connection connection)
        {
            this.client = connection.Client;
        }

        /// <summary>
        /// A task takes 1.6 s, so a task that another one waits behind stays queued while a test looks.
        /// </summary>
        public class Connection : IDisposable
        {
            /// <summary>
            /// Property initializers run in declaration order, so the host is open before the
            /// client below connects to it.
            /// </summary>
            public ServiceHost Host { get; } = OneAtATime(() => ProcessingServiceStandIn.Open(new ProcessingServiceStandIn(TimeSpan.FromMilliseconds(400)), 18733));

            public ProcessingServiceClient Client { get; } = OneAtATime(() => new ProcessingServiceClient(ConfigurationPath, "127.0.0.1", 18733));

            public void Dispose()
            {
                // The client is disposed while the host can still answer it, and the host is then
                // aborted, which drops it without waiting for open sessions.
                this.Client.Dispose();
                this.Host.Abort();
            }
        }

        [Fact]
        public void ConnectsWhereTheHostAndPortReplaceTheConfiguredOnes()
        {
            Assert.True(this.client.IsAvailable());
            // The test expects a missing configuration file to fail in the constructor.
            Assert.Throws<FileNotFoundException>(() => new ProcessingServiceClient("missing.config"));
        }

        [Fact]
        public void EnqueuesResizingTasksAndRefusesInvalidOnesBeforeAnyCall()
        {
            int first = this.client.TryEnqueueTask(Resize(640), Group("enqueue"), "enqueue-app");
            int second = this.client.TryEnqueueTask(Resize(320, TaskPriority.Normal, first), Group("enqueue"), "enqueue-app");

            // Ids rise with each enqueue, because the service numbers its tasks in order.
            Assert.True(second > first);
            Assert.Equal(320, Assert.IsType<ResizingTaskParameters>(this.client.GetTaskInfo(second).Parameters).Width);
            // An empty tag is expected to be refused on the client side with ArgumentException, as
            // is a null task on the next line.
            Assert.Throws<ArgumentException>(() => this.client.TryEnqueueTask(Resize(1), Group(""), "enqueue-app"));
            Assert.Throws<ArgumentNullException>(() => this.client.TryEnqueueTask(null, Group("enqueue"), "enqueue-app"));
            // Confirms that the two refused calls enqueued nothing: only first and second belong
            // to enqueue-app.
            Assert.Equal(new List<int> { first, second }, this.client.GetAllTasksForApplicationId("enqueue-app"));
        }

        [Fact]
        public void InspectsTheQueueInRunOrderTheRunningTasksAndATask()
        {
            // Aborts queued tasks left by other tests; a task that is already running is not
            // touched.
            this.client.ClearQueue();
            // The running task holds the single worker for 1.6 s, so low and high stay queued
            // while they are inspected.
            int running = this.EnqueueAndWaitUntilItRuns("inspect");
            int low = this.client.TryEnqueueTask(Resize(1, TaskPriority.Low), Group("inspect"), "inspect-app");
            int high = this.client.TryEnqueueTask(Resize(1, TaskPriority.High), Group("inspect"), "inspect-app");

            // high comes before low even though it was enqueued later, because the queue sorts by
            // priority, highest first, and then by id.
            Assert.Equal(new List<int> { high, low }, this.client.GetAllTasksInQueue());
            Assert.Equal(new List<int> { running }, this.client.GetAllRunningTasks());
            Assert.Equal(TaskState.Queued, this.client.GetTaskInfo(low).State);
            // No task has id -1, so the service answers null.
            Assert.Null(this.client.GetTaskInfo(-1));
        }

        [Fact]
        public void AbortsChosenQueuedTasksAndClearsTheQueue()
        {
            this.client.ClearQueue();
            int running = this.EnqueueAndWaitUntilItRuns("remove");
            int aborted = this.client.TryEnqueueTask(Resize(1), Group("remove"), "remove-app");
            int cleared = this.client.TryEnqueueTask(Resize(1), Group("remove"), "remove-app");

            // running is in the list, but only queued tasks are aborted, so it goes on running and
            // cleared stays queued.
            this.client.AbortAndRemoveTasksFromQueue(new List<int> { aborted, running });
            Assert.Equal(new List<int> { cleared }, this.client.GetAllTasksInQueue());
            this.client.ClearQueue();

            Assert.Empty(this.client.GetAllTasksInQueue());
            Assert.Equal(TaskState.Aborted, this.client.GetTaskInfo(aborted).State);
            Assert.Equal(TaskState.Aborted, this.client.GetTaskInfo(cleared).State);
            // Checked with NotEqual rather than against Running, because the task may have
            // completed by now.
            Assert.NotEqual(TaskState.Aborted, this.client.GetTaskInfo(running).State);
        }

        [Fact]
        public void QueriesTasksByApplicationAndTag()
        {
            int first = this.client.TryEnqueueTask(Resize(1), Group("query-a"), "query-app");
            int second = this.client.TryEnqueueTask(Resize(1), Group("query-b"), "query-app");

            Assert.Contains("query-app", this.client.GetAllApplicationsIds());
            // Tags are listed in the order in which their tasks were enqueued.
            Assert.Equal(new List<string> { "query-a", "query-b" }, this.client.GetAllTagsForApplicationId("query-app"));
            Assert.Equal(new List<int> { first, second }, this.client.GetAllTasksForApplicationId("query-app"));
            // A tag query matches across applications, so the tag has to be unique to this test.
            Assert.Equal(new List<int> { first }, this.client.GetAllTasksForTag("query-a"));
            Assert.Equal(new List<int> { second }, this.client.GetAllTasksForApplicationIdTag("query-app", "query-b"));
        }

        [Fact]
        public void UpdatesTheTasksThatHaveNotStarted()
        {
            this.client.ClearQueue();
            int started = this.EnqueueAndWaitUntilItRuns("update");
            int queued = this.client.TryEnqueueTask(Resize(640), Group("update"), "update-app");

            Dictionary<int, bool> updated = this.client.UpdateAllTasksForApplicationIdTag("update-app", "update",
                new List<string> { "Width" }, new Dictionary<string, object> { ["Width"] = 320 });

            // Dictionary equality here ignores order: started is running and answers false, while
            // queued is updated from 640 to 320 and answers true.
            Assert.Equal(new Dictionary<int, bool> { [started] = false, [queued] = true }, updated);
            Assert.Equal(320, ((ResizingTaskParameters)this.client.GetTaskInfo(queued).Parameters).Width);
            // The task that started keeps the width it was enqueued with.
            Assert.Equal(1, ((ResizingTaskParameters)this.client.GetTaskInfo(started).Parameters).Width);
        }

        [Fact]
        public void RaisesStateAndProgressEventsInOrder()
        {
            List<TaskInfo> states = new List<TaskInfo>();
            List<TaskInfo> progress = new List<TaskInfo>();
            // Handlers may run on a thread other than the test's, so adding and reading both take
            // the list's lock.
            EventHandler<TaskEventArgs> onState = (sender, e) => { lock (states) { states.Add(e.TaskInfo); } };
            EventHandler<TaskEventArgs> onProgress = (sender, e) => { lock (progress) { progress.Add(e.TaskInfo); } };
            this.client.TaskStateChanged += onState;
            this.client.TaskProgressChanged += onProgress;
            try
            {
                this.client.ClearQueue();
                int id = this.client.TryEnqueueTask(Resize(1), Group("events"), "events-app");

                // State and progress events come through separate events, so each one is awaited
                // on its own.
                WaitUntil(() => { lock (states) { return states.Any(info => info.Id == id && info.State == TaskState.Completed); } });
                WaitUntil(() => { lock (progress) { return progress.Count(info => info.Id == id) == 4; } });
                Assert.Equal(new List<TaskState> { TaskState.Queued, TaskState.Running, TaskState.Completed },
                    states.Where(info => info.Id == id).Select(info => info.State).ToList());
                // With four steps, the progress is 100 × step / 4, which gives 25, 50, 75 and 100.
                Assert.Equal(new[] { 25, 50, 75, 100 }, progress.Where(info => info.Id == id).Select(info => info.Progress));
                // The parameters reach the handler typed as the subclass, not as the abstract
                // base.
                Assert.IsType<ResizingTaskParameters>(states.Last().Parameters);
            }
            finally
            {
                // The handlers are removed because later tests share this client.
                this.client.TaskStateChanged -= onState;
                this.client.TaskProgressChanged -= onProgress;
            }
        }

        [Fact]
        public void TellsOnlyARegisteredClientOfItsTasks()
        {
            // RegisterClient and UnregisterClient are called through the IProcessingService
            // interface.
            IProcessingService service = this.client;
            List<TaskInfo> states = new List<TaskInfo>();
            EventHandler<TaskEventArgs> onState = (sender, e) => { lock (states) { states.Add(e.TaskInfo); } };
            this.client.TaskStateChanged += onState;
            try
            {
                // Once unregistered, this session gets no callbacks, so the Queued event of unseen
                // is never sent.
                service.UnregisterClient();
                int unseen = this.client.TryEnqueueTask(Resize(1), Group("register"), "register-app");
                // Registering answers the session id, and callbacks reach the client again from
                // this point on.
                Assert.False(string.IsNullOrEmpty(service.RegisterClient()));
                int seen = this.client.TryEnqueueTask(Resize(1), Group("register"), "register-app");

                WaitUntil(() => { lock (states) { return states.Any(info => info.Id == seen); } });
                // Events for unseen may still arrive after the client registers again, so only its
                // Queued event is checked for absence.
                Assert.DoesNotContain(states, info => info.Id == unseen && info.State == TaskState.Queued);
            }
            finally
            {
                this.client.TaskStateChanged -= onState;
            }
        }

        private int EnqueueAndWaitUntilItRuns(string tag)
        {
            int id = this.client.TryEnqueueTask(Resize(1), Group(tag), tag + "-app");
            WaitUntil(() => this.client.GetAllRunningTasks().Contains(id));
            return id;
        }
    }

    public class AvailabilityTests
    {
        [Fact]
        public void WatchdogConnectsAndRegistersOnceTheServiceComesUp()
        {
            // A null host keeps the configured one, and nothing listens on 18734 yet.
            ProcessingServiceClient client = OneAtATime(() => new ProcessingServiceClient(ConfigurationPath, null, 18734));
            ManualResetEventSlim available = new ManualResetEventSlim();
            client.AvailabilityChanged += (sender, e) =>
            {
                if (e.State == AvailabilityState.Available)
                {
                    available.Set();
                }
            };
            ServiceHost host = null;
            try
            {
                Assert.False(client.IsAvailable());
                // The service starts only after the client, and the client is expected to notice
                // within 20 s.
                host = OneAtATime(() => ProcessingServiceStandIn.Open(new ProcessingServiceStandIn(TimeSpan.FromMilliseconds(10)), 18734));

                Assert.True(available.Wait(TimeSpan.FromSeconds(20)));
                Assert.True(client.IsAvailable());
                Assert.Empty(client.GetAllTasksInQueue());
            }
            finally
            {
                client.Dispose();
                host?.Abort();
            }
        }
    }

    public class UnavailableServiceTests
    {
        [Fact]
        public void CallsFailWhileTheServiceSaysItIsUnavailableAndGoOnOnceItIsBack()
        {
            // The service is up but answers false to IsAvailable.
            ProcessingServiceStandIn service = new ProcessingServiceStandIn(TimeSpan.FromMilliseconds(10)) { Available = false };
            ServiceHost host = OneAtATime(() => ProcessingServiceStandIn.Open(service, 18736));
            ProcessingServiceClient client = OneAtATime(() => new ProcessingServiceClient(ConfigurationPath, null, 18736));
            List<AvailabilityState> states = new List<AvailabilityState>();
            client.AvailabilityChanged += (sender, e) => states.Add(e.State);
            try
            {
                WaitUntil(() => !client.IsAvailable());
                Thread.Sleep(4500); // Two more passes of the watchdog.
                // While the service reports itself unavailable, calls are expected to fail instead
                // of reaching it.
                Assert.Throws<CommunicationException>(() => client.GetAllTasksInQueue());
                // Unavailable is raised only once, even though the watchdog checked the service
                // again.
                Assert.Equal(new List<AvailabilityState> { AvailabilityState.Unavailable }, states);

                service.Available = true;
                WaitUntil(() => client.IsAvailable());
                Assert.Empty(client.GetAllTasksInQueue());
            }
            finally
            {
                client.Dispose();
                host.Abort();
            }
        }
    }

    public class DisposeTests
    {
        [Fact]
        public void DisposeClosesTheClient()
        {
            ServiceHost host = OneAtATime(() => ProcessingServiceStandIn.Open(new ProcessingServiceStandIn(TimeSpan.FromMilliseconds(10)), 18735));
            try
            {
                ProcessingServiceClient client = OneAtATime(() => new ProcessingServiceClient(ConfigurationPath, "localhost", 18735));
                List<AvailabilityState> states = new List<AvailabilityState>();
                client.AvailabilityChanged += (sender, e) => states.Add(e.State);

                client.Dispose();

                // After Dispose the client reports itself unavailable and raises Unavailable
                // exactly once.
                Assert.False(client.IsAvailable());
                Assert.Equal(new List<AvailabilityState> { AvailabilityState.Unavailable }, states);
            }
            finally
            {
                host.Abort();
            }
        }
    }
}
