using System;
using System.Collections.Generic;
using SharpDX;
using SharpDX.MediaFoundation;

namespace VALTELIN.Models
{
	public partial class Save
	{
		/// <summary>
		/// 指定した音声フォーマットでエンコーダーが出力できるメディア タイプを返します。
		/// </summary>
		/// <param name="audioFormatGuid">音声フォーマット（AudioFormatGuids）</param>
		/// <returns>出力可能なメディア タイプ</returns>
		private static IEnumerable<MediaType> GetAudioOutputMediaTypes(Guid audioFormatGuid)
		{
			using (Collection availableTypes = MediaFactory.TranscodeGetAudioOutputAvailableTypes(audioFormatGuid, TransformEnumFlag.All, null))
			{
				for (int i = 0; i < availableTypes.ElementCount; i++)
				{
					using ComObject element = availableTypes.GetElement(i);
					yield return element.QueryInterface<MediaType>();
				}
			}
		}
	}
}
