namespace XboxCommander
{
	/// <summary>
	/// Raised by the upload threads when an upload ends.
	/// </summary>
	public delegate void Finished();
}
