/*
 * Configuration for DevOps access: user, PAT and base URL, project name, titles for epic, feature
 * and user-story items, and an assignee.
 */
namespace EvreTix.Core.Common.Options
{
    public class DevOpsOption
    {
        public string Username { get; set; }
        public string PAT { get; set; }
        public string BaseUrl { get; set; }
        public string ProjectName { get; set; }
        public string EpicTitle { get; set; }
        public string FeatureWebTitle { get; set; }
        public string FeatureAppTitle { get; set; }
        public string UserStoryWebTitle { get; set; }
        public string UserStoryAppTitle { get; set; }
        public string AssignedTo { get; set; } 
    }
}
