using System;
using System.Windows.Threading;
using PELNENIX.DGT.Interfaces;

namespace Controls
{
	/// <summary>
	/// Drives the DUCKER and DUCKER_INVERSE presets: every 50 ms the preset colour is scaled by
	/// how far ducker 0 ducks (inverse: by how far it does not) and sent to the LEDs.
	/// </summary>
	public class LedDucker
	{
		private const int timerMs = 50;

		private DispatcherTimer timer;
		private quarovo.PresetLedSettingsData data;
		private ISetLeds isetleds;
		private ISetDucker isetducker;
		private bool inverse;
		private double level;

		public LedDucker()
		{
			timer = new DispatcherTimer();
			timer.Tick += new EventHandler(OnTimedEvent);
			// TimeSpan ticks are 100 ns.
			timer.Interval = new TimeSpan(timerMs * 10000);
		}

		public int Start(quarovo.PresetLedSettingsData data, ISetLeds isetleds, ISetDucker isetducker, bool inverse)
		{
			this.data = data;
			this.isetleds = isetleds;
			this.isetducker = isetducker;
			this.inverse = inverse;
			timer.Start();
			return Send(GetLevel(), SetLedsAction.BOTH);
		}

		public void Stop()
		{
			timer.Stop();
		}

		private double GetLevel()
		{
			// Both are linear gains: 1 is no ducking, the depth is the gain when fully ducked.
			double gain = isetducker.GetDuckerGain(0);
			double depth = isetducker.GetDuckerDepth(0);
			double amount = depth < 1.0 ? (1.0 - gain) / (1.0 - depth) : 0.0;
			amount = Math.Max(0.0, Math.Min(1.0, amount));
			return inverse ? 1.0 - amount : amount;
		}

		private int Send(double level, SetLedsAction action)
		{
			this.level = level;
			LedColorPicker setting = new LedColorPicker();
			setting.effect = LedSettings.Effect.COLOR_PICKER;
			setting.gain   = data.gain;
			setting.red    = (int)(0.5 + level * data.colorRed);
			setting.green  = (int)(0.5 + level * data.colorGreen);
			setting.blue   = (int)(0.5 + level * data.colorBlue);
			setting.white  = (int)(0.5 + level * data.colorWhite);
			setting.yellow = (int)(0.5 + level * data.colorYellow);
			return isetleds.SetLedsSafe(setting, data, action);
		}

		private void OnTimedEvent(object sender, EventArgs e)
		{
			double l = GetLevel();
			// Only changes are sent, and only to the LEDs; the preset was stored by Start.
			if (l != level)
			{
				Send(l, SetLedsAction.LED);
			}
		}
	}
}
