/*
 * A stack of items, passed as a task value where only object is declared, so the client registers
 * it with the resolver on its own.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BraroTec.ProcessingService.TaskDefinitions.DataStructures
{
    [DataContract]
    public class Stack
    {
        /// <summary>
        /// Gets or sets the items, the last one on top.
        /// </summary>
        [DataMember]
        public List<string> Items { get; set; }
    }
}
