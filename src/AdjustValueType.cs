namespace torneTec.Visualization.Layouter
{
	/// <summary>
	/// Obsolete.
	/// </summary>
	/// <remarks>
	/// Obsolete.
	/// </remarks>
	public enum AdjustValueType
	{
		/// <summary>
		/// Obsolete.
		/// </summary>
		/// <remarks>
		/// Obsolete.
		/// </remarks>
		Assign = 0,

		/// <summary>
		/// Obsolete.
		/// </summary>
		/// <remarks>
		/// Obsolete.
		/// </remarks>
		Add = 1,

		/// <summary>
		/// Obsolete.
		/// </summary>
		/// <remarks>
		/// Obsolete.
		/// </remarks>
		Multiply = 2,

		/// <summary>
		/// Obsolete.
		/// </summary>
		/// <remarks>
		/// Obsolete.
		/// </remarks>
		Divide = 3
	}
}
