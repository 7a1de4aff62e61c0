using AlraDex.Core;

namespace AlraDex.ModelCheck.Models
{
	public partial class ModelCheckSettings
	{
		/// <summary>The settings file in the user's profile folder.</summary>
		public static string FilePath
		{
			get { return ProfileFolder.PathOf("model-check.xml"); }
		}
	}
}
