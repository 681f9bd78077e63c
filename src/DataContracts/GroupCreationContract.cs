using System.Runtime.Serialization;

namespace BraroTec.ProcessingService.Service.DataContracts
{
    using System.Text;

    /// <summary>
    ///     Data contract class that describes all the information needed for the GroupService to create new group associated with a list of tasks.
    /// </summary>
    [DataContract(Name = "GroupCreation")]
    public class GroupCreationContract
    {
        /// <summary>
        ///     Gets or sets the display name of the task group..
        /// </summary>
        [DataMember(Name = "DisplayName", IsRequired = true)]
        public string DisplayName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the tag of the task group.
        /// </summary>
        [DataMember(Name = "Tag", IsRequired = true)]
        public string Tag
        {
            get;
            set;
        }

        /// <summary>
        ///     Validate the current object.
        /// </summary>
        /// <param name="errorMessage">Out parameter that contains the list of all error messages if any exist.</param>
        /// <returns>True if the current instance is valid, otherwise false.</returns>
        public bool Validate(out string errorMessage)
        {
            bool isValid = true;
            StringBuilder stringBuilder = new StringBuilder();

            if (string.IsNullOrWhiteSpace(this.DisplayName))
            {
                stringBuilder.AppendLine($"{nameof(this.DisplayName)} cannot be null or empty.");
                isValid = false;
            }

            if (string.IsNullOrWhiteSpace(this.Tag))
            {
                stringBuilder.AppendLine($"{nameof(this.Tag)} cannot be null or empty.");
                isValid = false;
            }

            errorMessage = stringBuilder.ToString();
            return isValid;
        }

        public override string ToString()
        {
            return $"{nameof(DisplayName)}: {DisplayName}, GroupTag:{this.Tag}";
        }
    }
}
