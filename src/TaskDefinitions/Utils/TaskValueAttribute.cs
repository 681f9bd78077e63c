/*
 * Marks a type that crosses the wire as a task value. ManualDataContractResolver maps the marked
 * types of a registered assembly once an instance of this attribute is registered; subclasses of a
 * marked type are marked too.
 */
using System;

namespace BraroTec.ProcessingService.TaskDefinitions.Utils
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class TaskValueAttribute : Attribute
    {
    }
}
