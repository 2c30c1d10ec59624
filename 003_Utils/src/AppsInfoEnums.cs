namespace Utils
{
	// applications that AppsInfo knows (see appItemsInfoList)
	public enum AppId
	{
		/// <summary>
		/// Unknown is -1 so every real application has a non-negative value; the others run from 0
		/// without gaps up to MathCAD = 32.
		/// </summary>
		Unknown = -1,
		Word = 0,
		Excel = 1,
		PowerPoint = 2,
		Outlook = 3,
		Publisher = 4,
		Visio = 5,
		OneNote = 6,
		MsProject = 7,
		WordPad = 8,
		Notepad = 9,
		AcrobatReader = 10,
		Acrobat = 11,
		AutoCad = 12,
		Autodesk_TrueView = 13,
		AutodeskInventor = 14,
		AutodeskInventorView = 15,
		DesignReview = 16,
		CorelDRAW = 17,
		OpenOffice = 18,
		GhostScript = 19,
		NuancePDF = 20,
		EDrawings = 21,
		SolidWorks = 22,
		SolidEdge = 23,
		Chrome = 24,
		GhostPCL = 25,
		GhostXPS = 26,
		MathCADPrime = 27,
		InDesign = 28,
		KOMPAS = 29,
		ImageMagick = 30,
		SnapShotViewer = 31,
		MathCAD = 32,
	}

	public enum AppStatus
	{
		NotInstalled = 0,
		CanUsed = 1,
		WrongVersion = 2,
	}
}
