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
					Open( url );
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

		/**
			@brief		URL を既定のブラウザで開きます。Mono はシェル実行で URL を開けないため、
						Unix ではデスクトップの xdg-open に渡します。失敗すると例外を投げます。
			@param[in]	url			開く URL。
		*/
		public static void Open( string url )
		{
			if(Environment.OSVersion.Platform == PlatformID.Unix)
			{
				Process.Start( "xdg-open", url );
			}
			else
			{
				Process.Start( url );
			}
		}
	}
}
