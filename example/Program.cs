/*
 * Example: enqueues two resizing tasks with ProcessingServiceClient, asks the service about them,
 * changes their width and prints the events that come in. Argument: the client configuration file
 * (ProcessingServiceClient.config beside the program when left out).
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BraroTec.ProcessingService.Service.DataContracts;
using BraroTec.ProcessingService.Service.Proxy;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using BraroTec.ProcessingService.TaskDefinitions.Enums;

namespace BraroTec.ProcessingService.Example
{
    /// <summary>
    /// Connects a ProcessingServiceClient through the given configuration file, prints its
    /// availability, state and progress events, and enqueues two 640x480 resizing tasks under
    /// application "example" and tag "thumbnails". It then prints what the service reports for the
    /// queue, the running tasks, the applications, the tags and the group's tasks. Next it asks the
    /// service to set Width to 320 on every task of the group and prints each answer with the
    /// task's current state and size. Last, it waits up to 30 seconds for the group's tasks to
    /// complete before the client is disposed.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // A relative path, so the file is looked for relative to the working directory.
            string configurationPath = args.Length > 0 ? args[0] : "ProcessingServiceClient.config";
            using (ProcessingServiceClient client = new ProcessingServiceClient(configurationPath))
            {
                // Shared by the state handler and the wait loop at the end, which stops once it
                // reaches the number of tasks in the group.
                int completed = 0;
                client.AvailabilityChanged += (sender, e) => Console.WriteLine($"Service {e.State}");
                client.TaskProgressChanged += (sender, e) => Console.WriteLine($"Task {e.TaskInfo.Id}: {e.TaskInfo.Progress}%");
                client.TaskStateChanged += (sender, e) =>
                {
                    Console.WriteLine($"Task {e.TaskInfo.Id}: {e.TaskInfo.State}");
                    if (e.TaskInfo.State == TaskState.Completed)
                    {
                        // Incremented atomically because the main thread reads the counter in the
                        // wait loop while handlers add to it.
                        Interlocked.Increment(ref completed);
                    }
                };

                // One group contract serves both tasks, so both carry the tag "thumbnails" that
                // the later query and update select on.
                GroupCreationContract group = new GroupCreationContract { DisplayName = "Thumbnails", Tag = "thumbnails" };
                for (int i = 0; i < 2; i++)
                {
                    TaskCreationContract task = new TaskCreationContract
                    {
                        Priority = TaskPriority.Normal,
                        Parameters = new ResizingTaskParameters { Width = 640, Height = 480 }
                    };
                    // Prints the id that the service returned for the task.
                    Console.WriteLine($"Enqueued task {client.TryEnqueueTask(task, group, "example")}");
                }

                Console.WriteLine($"Queue: {string.Join(", ", client.GetAllTasksInQueue())}");
                Console.WriteLine($"Running: {string.Join(", ", client.GetAllRunningTasks())}");
                Console.WriteLine($"Applications: {string.Join(", ", client.GetAllApplicationsIds())}");
                Console.WriteLine($"Tags of example: {string.Join(", ", client.GetAllTagsForApplicationId("example"))}");
                // Holds every task that the service lists for this application and tag, not only
                // the two just enqueued, and its Count is the number of completions the final loop
                // waits for.
                List<int> taskIds = client.GetAllTasksForApplicationIdTag("example", "thumbnails");
                Console.WriteLine($"Tasks of example/thumbnails: {string.Join(", ", taskIds)}");

                // Each key is a task id and each value tells whether Width was set.
                // ProcessingServiceStandIn answers true only for tasks still queued, so a task
                // that has already started answers false and keeps width 640.
                Dictionary<int, bool> updated = client.UpdateAllTasksForApplicationIdTag("example", "thumbnails",
                    new List<string> { "Width" }, new Dictionary<string, object> { ["Width"] = 320 });
                foreach (KeyValuePair<int, bool> answer in updated)
                {
                    TaskInfo info = client.GetTaskInfo(answer.Key);
                    // The cast assumes that every task in the group carries
                    // ResizingTaskParameters; any other parameter type throws
                    // InvalidCastException.
                    ResizingTaskParameters parameters = (ResizingTaskParameters)info.Parameters;
                    Console.WriteLine($"Task {answer.Key} updated: {answer.Value}; {info.State}, {parameters.Width}x{parameters.Height}");
                }

                // Waits at most 300 × 100 ms = 30 s, and ends sooner once completed reaches
                // taskIds.Count, for example 2.
                for (int wait = 0; wait < 300 && completed < taskIds.Count; wait++)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
