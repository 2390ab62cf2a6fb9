using System;
using System.Diagnostics;


namespace BRANENO.Lib.ControlDT
{
	/**
		@brief	ブラウザで URL を開くクラスです。
	*/
	public static class CoreBrowser
	{
		/**
			@brief		URL をブラウザで開きます。
			@return		なし。
			@param[in]	url			開く URL。
			@param[in]	browser		ブラウザの実行ファイル(null なら既定のブラウザ)。
		*/
		public static void ExeBrowser( string url, string browser )
		{
			try
			{
				if(browser == null)
				{
					Process.Start( url );
				}
				else
				{
					Process.Start( browser, url );
				}
			}
			catch(Exception e)
			{
				Console.WriteLine( "exception ExeBrowser:{0}", e.Message );
			}
		}
	}
}
