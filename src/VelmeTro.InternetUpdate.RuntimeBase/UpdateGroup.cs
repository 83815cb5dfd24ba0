namespace VelmeTro.InternetUpdate.RuntimeBase
{
	/// <summary>
	/// Only place, where new update groups are created.
	/// </summary>
	internal class UpdateGroup : IUpdateGroup
	{
		string name;
		/// <summary>
		/// Internal, so code outside this assembly cannot create update groups.
		/// </summary>
		internal UpdateGroup(string name)
		{
			this.name = name;
		}

		/// <summary>
		/// <see cref="IUpdateGroup.GroupName"/>
		/// </summary>
		public string GroupName
		{
			get
			{
				return name;
			}
		}
	}
}
