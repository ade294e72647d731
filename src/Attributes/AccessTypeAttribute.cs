/*
 * Attribute holding four boolean access flags and an optional array of custom access names;
 * omitted constructor arguments leave each flag false and Custom null.
 */
namespace EvreTix.Core.Common.Attributes
{
    public class AccessTypeAttribute : Attribute
    {
        public bool Create { get; set; }

        public bool View { get; set; }

        public bool Update { get; set; }

        public bool Delete { get; set; }

        public string[] Custom { get; set; }

        public AccessTypeAttribute(bool Create = false, bool View = false, bool Update = false, bool Delete = false, string[] Custom = null)
        {
            this.Create = Create;
            this.View = View;
            this.Update = Update;
            this.Delete = Delete;
            this.Custom = Custom;
        }
    }
}
