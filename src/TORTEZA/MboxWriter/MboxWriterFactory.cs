using TORTEZA.Writer.SysWriterCommon;

namespace TORTEZA.MboxWriter
{
	/// <summary>
	/// Writer factory implementation. The method CreateInstance() is called when a new writer
	/// is to be instantiated.
	/// </summary>
	public class MboxWriterFactory : Writer.IWriterFactory
	{
		/// <summary>
		/// Creates a new mbox writer from the given creation parameters.
		/// </summary>
		/// <param name="p_objCreateParam">Creation parameters</param>
		/// <returns>Internal Writer class object</returns>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public override Writer.IWriter CreateInstance(CreateWriterParams p_objCreateParam)
		{
			// Each call builds its own MboxFileWriter, so no writer state is shared between
			// destinations. The creation parameters are passed through unchecked, so any
			// validation happens in that constructor.
			return new MboxExport.MboxFileWriter(p_objCreateParam);
		}
	}
}
