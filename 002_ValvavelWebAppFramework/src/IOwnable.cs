namespace Valvavel.WebApp.Framework
{
	/// <summary>
	/// An object that has an owner
	/// </summary>
	public interface IOwnable<TOwner>
	{
		/// <summary>
		/// Back reference to the object that contains this one.
		/// </summary>
		TOwner Owner { get; set; }
	}
}
