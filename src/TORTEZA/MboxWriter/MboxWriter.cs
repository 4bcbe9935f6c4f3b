namespace TORTEZA.MboxWriter
{
	/// <summary>
	/// Base class of the writers that MboxWriterFactory creates.
	/// </summary>
	public abstract class MboxWriter : Writer.IWriter
	{
	}
}
