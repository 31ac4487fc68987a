/*
 * Holds a property name string as a constant for shared use.
 */
namespace Agilent.CommandExpert.Common.Models
{
    public class ModelConstants
    {
        public const string IsDirtyProperty = "IsDirty";
    }
}
