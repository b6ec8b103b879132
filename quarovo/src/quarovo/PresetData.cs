using PELNENIX.DGT.Interfaces;

namespace quarovo
{
	/// <summary>
	/// Live settings of the active device: preamp, mixer and links. Levels are linear (1.0 = 0 dB),
	/// gains in dB.
	/// </summary>
	public class PresetData
	{
		/// <summary>
		/// Mixer weights per bus, indexed by OutIn.
		/// </summary>
		public class Weights
		{
			public double[] monitor;
			public double[] output;

			public double[] this[OutSelection sel]
			{
				get { return sel == OutSelection.MONITOR ? monitor : output; }
			}
		}

		public EnumMixerMode deviceMode;

		public double preampClipHold;
		public bool preampLink;
		public double preampGain0;
		public double preampGain1;
		public double preampGainXY0;
		public double preampGainXY1;
		public double preampGainCardioid0;
		public double preampGainCardioid1;
		public double preampGainCardioidLine0;
		public double preampGainCardioidLine1;
		public bool preampLowcut0;
		public bool preampLowcut1;
		public bool preampLowcutHigh0;
		public bool preampInvert0;
		public bool preampInvert1;
		public bool preampPhantom0;
		public bool preampPhantom1;
		public int preampAttenuation0;

		public double soloLevel;
		public bool soloSpeaker;
		public bool soloHeadphone;

		public double monitoringLevel;

		public OutSelectionHW hwSel0;
		public OutSelectionHW hwSel1;
		public OutSelectionHW hwSel2;
		public OutSelectionHW hwSel3;

		/// <summary>
		/// Indexed by output: 0 MixA, 1 MixB, 2 speaker, 3 headphone, 4 phone, 5 In56.
		/// </summary>
		public double[] attenuation;
		public Weights weight;

		public bool monitorMono;
		public bool monitorMute;
		public bool monitorSolo;
		public bool outputMute;
		public bool outputSolo;

		public bool input0Link;
		public bool input00MuteMon;
		public bool input01MuteMon;
		public bool input02MuteMon;
		public bool input1MuteMon;
		public bool input2MuteMon;
		public bool input3MuteMon;
		public bool input00MuteOut;
		public bool input01MuteOut;
		public bool input02MuteOut;
		public bool input1MuteOut;
		public bool input2MuteOut;
		public bool input3MuteOut;
		public bool input00Solo;
		public bool input01Solo;
		public bool input02Solo;
		public bool input1Solo;
		public bool input2Solo;
		public bool input3Solo;

		public bool input00FaderLink;
		public bool input01FaderLink;
		public bool input02FaderLink;
		public bool input1FaderLink;
		public bool input2FaderLink;
		public bool input3FaderLink;
		public bool input00MuteLink;
		public bool input01MuteLink;
		public bool input02MuteLink;
		public bool input1MuteLink;
		public bool input2MuteLink;
		public bool input3MuteLink;

		public bool out2Mute;
		public bool out3Mute;
		public bool out4Mute;
		public bool out5Mute;
		public bool outPad2;
		public bool outPad3;
		public bool outPad4;
		public bool outPad5;

		/// <summary>
		/// Ducker 0: threshold and depth in dB.
		/// </summary>
		public bool duckerEnabled;
		public double duckerThreshold;
		public double duckerDepth;
		public Controls.DuckerKeyChannel duckerKeyChannel;

		/// <summary>
		/// A new device: every input at unity on both buses, monitor mix on speaker and headphone,
		/// output mix on phone and In56, nothing muted, soloed or linked, the ducker off.
		/// </summary>
		public PresetData()
		{
			deviceMode = EnumMixerMode.CARDIOID;
			preampClipHold = 1.0;
			soloLevel = 1.0;
			soloHeadphone = true;
			monitoringLevel = 0.5;
			hwSel0 = OutSelectionHW.MixA;
			hwSel1 = OutSelectionHW.MixA;
			hwSel2 = OutSelectionHW.MixB;
			hwSel3 = OutSelectionHW.MixB;
			attenuation = new double[] { 1.0, 1.0, 1.0, 1.0, 1.0, 1.0 };
			weight = new Weights();
			weight.monitor = new double[] { 1.0, 1.0, 1.0, 1.0, 1.0, 1.0 };
			weight.output = new double[] { 1.0, 1.0, 1.0, 1.0, 1.0, 1.0 };
			duckerThreshold = -20.0;
			duckerDepth = -20.0;
			duckerKeyChannel = Controls.DuckerKeyChannel.INPUT12;
		}
	}
}
