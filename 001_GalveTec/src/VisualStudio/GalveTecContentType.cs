namespace GalveTec.VisualStudio
{
    /// <summary>
    /// Message codes sent to the development server in the GalveTec group. The codes only need to
    /// be unique within their group: 1 here is also ContentTypes.General.RuntimeLog.
    /// </summary>
    public class GalveTecContentType
    {
		public const byte UpdatedMethodBody = 1;
		public const byte BatchStart = 2;
		public const byte BatchEnd = 3;
		public const byte MemberInitializer = 4;
		public const byte TypeInfoElement = 5;
	}
}
