namespace GalveTec.VisualStudio
{
    /// <summary>
    /// Message codes for the LiveXaml group. 1 is also UpdatedMethodBody in the GalveTec group, so
    /// the group decides the meaning.
    /// </summary>
    public class LiveXamlContentType
    {
		public const byte XamlUpdate = 1;
    }
}
