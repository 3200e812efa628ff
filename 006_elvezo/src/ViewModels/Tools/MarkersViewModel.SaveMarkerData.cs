using elvezo.Chunks;
using elvezo.Chunks.Writers;
using elvezo.Helper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace elvezo.ViewModels.Tools
{
	public partial class MarkersViewModel
	{
		/// <summary>
		/// Writes the marker rows into the sound's file as MarkerClass.ParseWave reads them back: cues a cue point,
		/// regions a cue point with an ltxt sample length, loops an smpl loop of type 1; each with its labl text. Positions
		/// are the rows' times in samples per channel, the inverse of DisplayMarkers; a row still at the time of
		/// the file marker it was read from keeps that marker's exact samples and text. The sync row goes to the
		/// sound's sync_point. ritem null = the selected sound.
		/// </summary>
		public void SaveMarkerData(SoundViewModel ritem = null, bool isSilent = true, bool isUpdateCurrentSoundViewModel = false)
		{
			ritem ??= MainWindowViewModel.Instance.SelectedSound;
			if (ritem == null || MyWaveForm.Instance == null || string.IsNullOrEmpty(ritem.sFolder) || ritem.sFullPath.StartsWith("http"))
				return;
			string path = ritem.sFullPath;
			long total = MyWaveForm.Instance.TotalSampleCount;
			double scale = MyWaveForm.Instance.ChannelLength * Math.Max(MyWaveForm.Instance.ChannelNumber, 1);
			if (total <= 0 || scale <= 0)
				return;
			var fileMarkers = MyWaveForm.Instance.ListMarker ?? new List<MarkerClass.MarkerStruct>();

			var cue = new CueChunk();
			var adtl = new MemoryStream();
			var adtlWriter = new BinaryWriter(adtl);
			adtlWriter.Write(Encoding.ASCII.GetBytes("adtl"));
			var loops = new List<LoopPoint>();
			long syncPoint = 0;
			int id = 0;
			foreach (var item in MarkerItems)
			{
				long pos = (long)Math.Round(ConvertStringToTime(item.position) / scale * total);
				long count = (long)Math.Round(ConvertStringToTime(item.duration) / scale * total);
				if (item.type == "Sync")
				{
					syncPoint = pos;
					continue;
				}
				string text = item.name ?? "";
				int playCount = 0;
				if (item.identifier >= 0 && item.identifier < fileMarkers.Count)
				{
					var m = fileMarkers[item.identifier];
					long mPos = (item.type == "CUE" && m.SamplePosition == 0 && m.SampleOffset > 0) ? m.SampleOffset : m.SamplePosition;
					if (ConvertTimeToString(Math.Round((double)mPos / total * scale, 3), false) == item.position)
						pos = mPos;
					if (ConvertTimeToString(Math.Round((double)(mPos + m.SampleCount) / total * scale, 3) - Math.Round((double)mPos / total * scale, 3), true) == item.duration)
						count = m.SampleCount;
					if (m.Text != null && m.Text.StartsWith(text + "||"))
						text = m.Text;
					playCount = m.PlayCount;
				}
				if (item.type == "CUE")
					count = 0;
				id++;
				if (item.type == "Loop")
					// A loop is an smpl loop alone: the loader reads loops without a cue point as LoopType 1.
					loops.Add(new LoopPoint { dwIdentifier = id, dwType = 1, start = (int)pos, end = (int)(pos + count), playCount = playCount });
				else
					cue.CuePoints.Add(new CuePoint { dwIdentifier = id, dwPosition = (int)pos, fccChunk = "data", dwSampleOffset = (int)pos });

				// "Name||Second" is stored as label "Name" and note "name2=Second", as the loader joins them.
				int sep = text.IndexOf("||");
				WriteAdtl(adtlWriter, "labl", id, Encoding.UTF8.GetBytes((sep > 0 ? text.Substring(0, sep) : text) + "\0"));
				if (sep > 0)
					WriteAdtl(adtlWriter, "note", id, Encoding.UTF8.GetBytes("name2=" + text.Substring(sep + 2) + "\0"));
				if (count > 0 && item.type != "Loop")
				{
					var ltxt = new byte[16];
					BitConverter.GetBytes((int)count).CopyTo(ltxt, 0);
					Encoding.ASCII.GetBytes("rgn ").CopyTo(ltxt, 4);
					WriteAdtl(adtlWriter, "ltxt", id, ltxt);
				}
			}
			cue.Rebuild();
			adtlWriter.Flush();

			bool ok = false;
			using (var writer = new CueTransferWriter())
			{
				if (writer.Open(path))
				{
					// The sampler header (36 bytes) is kept from the file; a new one gets the file's sample period.
					byte[] smpl = new byte[36 + loops.Count * 24];
					if (writer.Smpl != null && writer.Smpl.len >= 36)
						Array.Copy(writer.Smpl.data, smpl, 36);
					else if (ritem.sample_rate > 0)
						BitConverter.GetBytes((int)(1000000000.0 / ritem.sample_rate.Value + 0.5)).CopyTo(smpl, 8);
					BitConverter.GetBytes(loops.Count).CopyTo(smpl, 28);
					BitConverter.GetBytes(0).CopyTo(smpl, 32);
					for (int i = 0; i < loops.Count; i++)
					{
						int p = 36 + i * 24;
						BitConverter.GetBytes(loops[i].dwIdentifier).CopyTo(smpl, p);
						BitConverter.GetBytes(loops[i].dwType).CopyTo(smpl, p + 4);
						BitConverter.GetBytes(loops[i].start).CopyTo(smpl, p + 8);
						BitConverter.GetBytes(loops[i].end).CopyTo(smpl, p + 12);
						BitConverter.GetBytes(loops[i].playCount).CopyTo(smpl, p + 20);
					}
					ok = writer.Write(cue, new Chunk(0, "LIST", adtl.ToArray()), new Chunk(0, "smpl", smpl));
				}
			}
			if (!isSilent)
				Utils.SetMark(ok ? "Markers Written" : "Markers Not Written");
			if (!ok)
				return;

			var marks = MarkerClass.LoadMarkerInfo(path);
			if (ritem == MainWindowViewModel.Instance.SelectedSound)
				MyWaveForm.Instance.ListMarker = marks ?? new List<MarkerClass.MarkerStruct>();
			ritem.sync_point = syncPoint;
			if (isUpdateCurrentSoundViewModel)
			{
				ritem.markers = marks == null ? "" : String.Join(", ", marks.Select(x => x.Text).ToArray());
				if (ritem.Model != null)
					_ = ((App)Avalonia.Application.Current).GetDBProvider().OnUpdateSound(ritem.Model);
			}
		}

		// One adtl sub-chunk: id, size, cue point id, body, padded to an even length.
		private static void WriteAdtl(BinaryWriter w, string chunkId, int cueId, byte[] body)
		{
			w.Write(Encoding.ASCII.GetBytes(chunkId));
			w.Write(4 + body.Length);
			w.Write(cueId);
			w.Write(body);
			if (body.Length % 2 != 0)
				w.Write((byte)0);
		}
	}
}
