namespace Agilent.CommandExpert.Common.Models
{
	/// <summary>
	/// A generic factory for creating new nodes/children in
	/// the device tree.
	/// </summary>
	public class Factory
	{
		public Factory(string name, FactoryCreateHandler callback)
		{
			Name = name;
			// New factories start enabled.
			Enabled = true;
			CreateCallback = callback;
		}

		/// <summary>
		/// A callback that indicates how to create the new object.
		/// </summary>
		public event FactoryCreateHandler CreateCallback;
		/// <summary>
		/// Indicate if this factory should be enabled.
		/// </summary>
		public bool Enabled { get; set; }
		/// <summary>
		/// The name of this factory.
		/// </summary>
		public string Name { get; protected set; }
		/// <summary>
		/// Create a new object using the callback.
		/// </summary>
		/// <returns>The new object.</returns>
		public object Create()
		{
			// Without a callback, Create returns null rather than throwing.
			if (CreateCallback == null)
				return null;
			return CreateCallback();
		}
	}
}
