namespace SolFS
{
	/// <summary>
	/// The values do not follow the order in which they are listed.
	/// </summary>
	public enum StorageOpenMode
	{
		somOpenAlways = 3,
		somOpenExisting = 2,
		somCreateAlways = 1,
		somCreateNew = 0
	}
}
