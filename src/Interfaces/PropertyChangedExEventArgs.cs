using System.ComponentModel;

namespace Agilent.CommandExpert.Common.Interfaces
{
	/// <summary>
	/// PropertyChangedEventArgs that also carry the value of the property before and after the
	/// change.
	/// </summary>
	public class PropertyChangedExEventArgs : PropertyChangedEventArgs
	{
		public PropertyChangedExEventArgs(string propertyName, object oldValue, object newValue)
			: base(propertyName)
		{
			OldValue = oldValue;
			NewValue = newValue;
		}

		public object OldValue { get; private set; }

		public object NewValue { get; private set; }
	}
}
