/*
 * Lists work item types; each EnumMember value gives the serialized name, which differs from the
 * identifier only for UserStory, serialized as "User Story".
 */
using System.Runtime.Serialization;

namespace EvreTix.Core.Common.Enums
{
    public enum DevOpsItemType
    {
        [EnumMember(Value = "Epic")]
        Epic,

        [EnumMember(Value = "User Story")]
        UserStory,

        [EnumMember(Value = "Feature")]
        Feature,

        [EnumMember(Value = "Bug")]
        Bug,

        [EnumMember(Value = "Task")]
        Task,
    }
}
