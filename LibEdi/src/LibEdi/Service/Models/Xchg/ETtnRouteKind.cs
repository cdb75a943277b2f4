namespace LibEdi.Service.Models.Xchg
{
	/// <summary>
	/// Тип маршрута.
	/// </summary>
	public enum ETtnRouteKind
	{
		/// <summary>
		/// Неизвестен.
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// Грузоотправитель.
		/// </summary>
		InSender = 1,

		/// <summary>
		/// Место погрузки.
		/// </summary>
		InLoad = 2,

		/// <summary>
		/// Грузополучатель.
		/// </summary>
		InReseiver = 3,

		/// <summary>
		/// Место разгрузки.
		/// </summary>
		InUnload = 4
	}
}
