/*
 * Describes how known scale indicators frame their serial output, and moves that description into
 * and out of the connection settings. An IndicatorPreset carries the port parameters (baud rate,
 * data bits, parity, stop bits) and the frame layout: end sequence, optional start byte, offset
 * and length of the weight field, decimal point character or implied decimals, and optional
 * stability status fields. ApplyTo writes those sixteen fields onto a `with` copy of the current
 * settings and stamps PresetId, leaving the passed settings untouched. FromSettings reads the same
 * sixteen fields into a new preset, so saving and later reapplying a custom preset restores all of
 * them. IndicatorPresets holds the fixed catalog and a lookup by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Albatross.App.Comm
{
	/// <summary>
	/// Configuracion de framing de un indicador conocido.
	/// </summary>
	public sealed record IndicatorPreset(
		string Id,
		string Name,
		string Models,
		string Notes,
		int BaudRate,
		int DataBits,
		string Parity,
		int StopBits,
		string EndSequence,
		string StartByte,
		int GrossStart,
		int GrossLength,
		string DecimalPointChar,
		int ImpliedDecimalDigits,
		bool UseDelimitedFraming = true,
		int FixedFrameLength = 16,
		int? StatusPosition = null,
		string StatusMotionChars = null,
		int? StatusBit = null,
		bool StatusBitMeansStable = false)
	{
		/// <summary>Prefijo de los indicadores guardados a mano (no vienen de la lista fija).</summary>
		public const string CustomIdPrefix = "propio:";

		/// <summary>
		/// True for presets built by FromSettings, whose Id is "propio:" plus the trimmed name. For
		/// the name "  Balanza 1 ", the Id becomes "propio:Balanza 1" and this returns true. The
		/// match is ordinal and therefore case-sensitive, so an Id starting with "Propio:" does not
		/// count. No Id in IndicatorPresets.All starts with the prefix, so every catalog entry
		/// reports false.
		/// </summary>
		public bool IsCustom => Id.StartsWith(CustomIdPrefix, StringComparison.Ordinal);

		/// <summary>
		/// Replaces the member-by-member text that a record generates with just Name. Wherever a
		/// preset is turned into text, such as an item in a list, it shows as "GaMa A12 —
		/// transmisión continua" rather than every field. Two presets with the same Name print
		/// identically even when their Ids differ, and a custom preset prints with the " (propio)"
		/// suffix that FromSettings appends.
		/// </summary>
		public override string ToString() => Name;

		/// <summary>
		/// Arma un indicador a partir de la configuracion actual de la pantalla de conexion,
		/// para guardarlo con un nombre propio.
		/// </summary>
		public static IndicatorPreset FromSettings(string name, IndicatorConnectionSettings s) => new(
			Id: CustomIdPrefix + name.Trim(),
			Name: name.Trim() + " (propio)",
			Models: "Indicador guardado en esta PC",
			Notes: $"Guardado a mano el {DateTime.Now:dd/MM/yyyy HH:mm} desde la pantalla Conexión.",
			BaudRate: s.BaudRate,
			DataBits: s.DataBits,
			Parity: s.Parity,
			StopBits: s.StopBits,
			EndSequence: s.EndSequence,
			StartByte: s.StartByte,
			GrossStart: s.GrossStart,
			GrossLength: s.GrossLength,
			DecimalPointChar: s.DecimalPointChar,
			ImpliedDecimalDigits: s.ImpliedDecimalDigits,
			UseDelimitedFraming: s.UseDelimitedFraming,
			FixedFrameLength: s.FixedFrameLength,
			StatusPosition: s.StatusPosition,
			StatusMotionChars: s.StatusMotionChars,
			StatusBit: s.StatusBit,
			StatusBitMeansStable: s.StatusBitMeansStable);

		/// <summary>
		/// Aplica el preset sobre la configuracion actual: sobreescribe el framing de linea,
		/// o sea, la parte que depende del modelo de indicador; el resto de la configuracion
		/// queda como estaba.
		/// </summary>
		public IndicatorConnectionSettings ApplyTo(IndicatorConnectionSettings current) => current with
		{
			BaudRate = BaudRate,
			DataBits = DataBits,
			Parity = Parity,
			StopBits = StopBits,
			UseDelimitedFraming = UseDelimitedFraming,
			FixedFrameLength = FixedFrameLength,
			EndSequence = EndSequence,
			StartByte = StartByte,
			GrossStart = GrossStart,
			GrossLength = GrossLength,
			DecimalPointChar = DecimalPointChar,
			ImpliedDecimalDigits = ImpliedDecimalDigits,
			StatusPosition = StatusPosition,
			StatusMotionChars = StatusMotionChars,
			StatusBit = StatusBit,
			StatusBitMeansStable = StatusBitMeansStable,
			PresetId = Id
		};
	}

	/// <summary>
	/// Built-in catalog of presets. In its entries, GrossStart and StatusPosition match the frame
	/// described in Notes when offsets count from the first character of the frame, start byte
	/// included. For CONDEC, STX is at 0, the sign at 1, the seven weight characters at 2–8, K/L at
	/// 9 and G/N at 10. So GrossStart 1 with GrossLength 8 takes the sign plus the weight, and
	/// StatusPosition 11 lands on the status character. For VESTA, the frame ":II|PPPP|BBBBBB|…"
	/// puts ':' at 0, the id at 1–2, '|' at 3, PPPP at 4–7 and '|' at 8, so the gross weight starts
	/// at 9.
	/// </summary>
	public static class IndicatorPresets
	{
		/// <summary>
		/// Returns the catalog entry whose Id equals id exactly, using the ordinal, case-sensitive
		/// string ==, or null when none matches. A null id returns null straight away, without
		/// scanning. Ids starting with "propio:" always give null here, because All holds no custom
		/// presets. The twenty Ids in All are distinct, so FirstOrDefault's first-match rule only
		/// matters if a new entry repeats an existing Id; the later entry would then never be
		/// returned.
		/// </summary>
		public static IndicatorPreset Find(string id) =>
			id == null ? null : All.FirstOrDefault(p => p.Id == id);

		/// <summary>
		/// Built once, before the class is first used, and shared by every caller. No entry passes
		/// UseDelimitedFraming or FixedFrameLength, so all of them take the defaults true and 16.
		/// Each entry that sets StatusPosition pairs it with either StatusMotionChars or StatusBit,
		/// never both. StatusBitMeansStable is true only in el05, lr30d and gama-a12. Seven entries
		/// set no status fields at all, so ApplyTo copies nulls and false over whatever status
		/// settings were there. Where DecimalPointChar is null (both standard Toledo entries, el05
		/// and gama-a12), ImpliedDecimalDigits stays 0 and the Notes tell the user to set it.
		/// </summary>
		public static IReadOnlyList<IndicatorPreset> All { get; } = new[]
		{
			new IndicatorPreset(
				Id: "toledo-continuo",
				Name: "Mettler Toledo — continuo estándar (8N1)",
				Models: "IND570, IND780, IND246, IND131/331, IND135, ICS4xx (\"Toledo Peso cont.\"); también SIPEL S10 (formato MT) y GaMa D2002E (Modo 2)",
				Notes: "Trama STX SWA SWB SWC + 6 dígitos de peso + 6 de tara + CR. El peso es el MOSTRADO (bruto o neto). Los decimales van codificados en SWA: definir \"Decimales implícitos\" según la división de la báscula. Varios modelos salen de fábrica en modo \"demanda\": configurar el puerto en Continua. IND135: el manual indica 8N1 y 7E1 en distintas secciones — verificar.",
				BaudRate: 9600, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "CR", StartByte: "STX",
				GrossStart: 4, GrossLength: 6, DecimalPointChar: null, ImpliedDecimalDigits: 0,
				StatusPosition: 2, StatusBit: 3),
			new IndicatorPreset(
				Id: "toledo-continuo-7e1",
				Name: "Mettler Toledo — continuo estándar (7E1)",
				Models: "JAGXTREME, IND310drive, Panther (con STX habilitado, F3.1.6)",
				Notes: "Igual trama que el Toledo continuo estándar, pero el puerto sale de fábrica en 7 bits, paridad par. Panther sale de fábrica en demanda y sin STX: habilitar STX y salida continua.",
				BaudRate: 9600, DataBits: 7, Parity: "Even", StopBits: 1, EndSequence: "CR", StartByte: "STX",
				GrossStart: 4, GrossLength: 6, DecimalPointChar: null, ImpliedDecimalDigits: 0,
				StatusPosition: 2, StatusBit: 3),
			new IndicatorPreset(
				Id: "toledo-extendido",
				Name: "Mettler Toledo — continuo extendido",
				Models: "IND570, IND780, IND246, IND131/331, IND135",
				Notes: "Trama SOH + dirección + 4 bytes de estado + peso de 9 caracteres con signo y punto + tara + CR. El peso es el mostrado (bruto o neto).",
				BaudRate: 9600, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "CR", StartByte: "SOH",
				GrossStart: 6, GrossLength: 9, DecimalPointChar: ".", ImpliedDecimalDigits: 0,
				StatusPosition: 2, StatusBit: 6),
			new IndicatorPreset(
				Id: "condec",
				Name: "CONDEC (Industrias Tecnológicas / LR / GaMa)",
				Models: "KAIO P9B, KAIO E2B Cortes, KAIO-LITE L4D, EL05B (formato condec), LR-22, GaMa 103 (formato CONDEC)",
				Notes: "Trama STX + signo + peso de 7 caracteres con punto + K/L + G/N + estado + CR LF. El peso es el mostrado (bruto o neto). EL05B y LR-22 pueden venir en otra velocidad (LR-22: 1200): verificar en el indicador.",
				BaudRate: 9600, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "CRLF", StartByte: "STX",
				GrossStart: 1, GrossLength: 8, DecimalPointChar: ".", ImpliedDecimalDigits: 0,
				StatusPosition: 11, StatusMotionChars: "M"),
			new IndicatorPreset(
				Id: "gse-condec-clone",
				Name: "GSE 350/355 — Condec Clone",
				Models: "GSE 350, GSE 355 (P213=3, P210=Cont.)",
				Notes: "Trama STX + 8 caracteres (signo o espacio + peso con punto) + L/K + G/N + estado + CR LF. De fábrica viene en envío por tecla (Press) y con handshake XON/XOFF: cambiar P210 a continuo.",
				BaudRate: 9600, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "CRLF", StartByte: "STX",
				GrossStart: 1, GrossLength: 8, DecimalPointChar: ".", ImpliedDecimalDigits: 0,
				StatusPosition: 11, StatusMotionChars: "M"),
			new IndicatorPreset(
				Id: "el05",
				Name: "EL05 (byte de estado + 6 dígitos)",
				Models: "EL05A, EL05B (P.8=el05), GaMa 103 (formato por defecto), opción en KAIO / LR-23; también LTI, Bianchetti, La Torre y Chacoma (configuración de banco de Mirerel)",
				Notes: "Trama: 1 byte de estado binario + 6 dígitos sin punto + CR. La trama no informa decimales: definir \"Decimales implícitos\" según la báscula. EL05A es fijo en 1200 8N1.",
				BaudRate: 1200, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "CR", StartByte: null,
				GrossStart: 1, GrossLength: 6, DecimalPointChar: null, ImpliedDecimalDigits: 0,
				StatusPosition: 0, StatusBit: 2, StatusBitMeansStable: true),
			new IndicatorPreset(
				Id: "nc3m",
				Name: "NC3M (LR-23 / Flexar)",
				Models: "LR-23 (tipo de dato NC3M, por defecto), indicador NC3M",
				Notes: "Trama STX + signo + neto (6 caracteres más punto) + estado + tara + CR LF. Nota: el ejemplo del manual usa coma como separador decimal; si el peso no se decodifica, configurar \",\" como carácter de punto decimal.",
				BaudRate: 9600, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "CRLF", StartByte: "STX",
				GrossStart: 1, GrossLength: 8, DecimalPointChar: ".", ImpliedDecimalDigits: 0,
				StatusPosition: 9, StatusMotionChars: "M"),
			new IndicatorPreset(
				Id: "lr30d",
				Name: "LR-30d — transmisión continua",
				Models: "LR-30d (TrCo=Si)",
				Notes: "Trama de 13 bytes: estado + signo + peso de 7 caracteres con punto + \"kg\" + CR LF.",
				BaudRate: 9600, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "CRLF", StartByte: null,
				GrossStart: 1, GrossLength: 8, DecimalPointChar: ".", ImpliedDecimalDigits: 0,
				StatusPosition: 0, StatusBit: 2, StatusBitMeansStable: true),
			new IndicatorPreset(
				Id: "lrm-continua",
				Name: "LRM / Gregorutti ITW 230 — continua",
				Models: "LRM electrónica, LRM Optima OPT_14xx, Gregorutti ITW 230 (tc=si)",
				Notes: "Trama: peso de 5 dígitos más punto + CR, sin estado. Velocidad estándar del manual LRM: 600 baudios (en Optima e ITW 230 es programable: verificar).",
				BaudRate: 600, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "CR", StartByte: null,
				GrossStart: 0, GrossLength: 6, DecimalPointChar: ".", ImpliedDecimalDigits: 0),
			new IndicatorPreset(
				Id: "vesta-continua1",
				Name: "VESTA / Casado — Continua 1",
				Models: "VESTA 3400 (CO=3), VESTA 3401 (CO2=3), Casado 3550 (Continua 1)",
				Notes: "Trama \":II|PPPP|BBBBBB|TTTTTT|NNNNNN|XX\" + CR (el 3550 manda CR LF), una vez por segundo. Se lee el BRUTO. El checksum va dentro de la trama, antes del CR. No informa estabilidad. Posiciones confirmadas con una captura real de banco del VESTA 3550.",
				BaudRate: 9600, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "CR", StartByte: ":",
				GrossStart: 9, GrossLength: 6, DecimalPointChar: ".", ImpliedDecimalDigits: 0),
			new IndicatorPreset(
				Id: "sipel-pesar-solo-neto",
				Name: "SIPEL — formato Pesar \"Solo Neto\"",
				Models: "Isis, Isis Alfa / AlfaDig16, Aries, Apolo, SPC, Neo (FI=1), Onix/S300 (F1)",
				Notes: "Trama STX + ID(10) + CR LF + peso(10) + CR LF + flags(10) + CR LF + ETX. Usa ETX como fin porque la trama tiene CR LF adentro. El peso es el mostrado (neto, o bruto si no hay tara). Aries sale en 8N2. Configurar transmisión continua a PC (ej. Isis: R1=2, B1=3, F1=1, T1=1).",
				BaudRate: 9600, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "ETX", StartByte: "STX",
				GrossStart: 13, GrossLength: 10, DecimalPointChar: ".", ImpliedDecimalDigits: 0),
			new IndicatorPreset(
				Id: "sipel-completa",
				Name: "SIPEL — formato \"Completa\" (bruto)",
				Models: "Aries, Isis (F1=3), Neo (FI=2)",
				Notes: "Trama STX + ID(10) + bruto(10) + tara(10) + neto(10) + flags, separados por CR LF, + ETX. Se lee el BRUTO. Aries sale en 8N2.",
				BaudRate: 9600, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "ETX", StartByte: "STX",
				GrossStart: 13, GrossLength: 10, DecimalPointChar: ".", ImpliedDecimalDigits: 0),
			new IndicatorPreset(
				Id: "sipel-display",
				Name: "SIPEL — display repetidor (STX peso CRLF ETX)",
				Models: "Isis / Isis Alfa (F1=0, puerto 3), SPC (puerto 3)",
				Notes: "Trama STX + peso(10) + CR LF + ETX.",
				BaudRate: 9600, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "ETX", StartByte: "STX",
				GrossStart: 1, GrossLength: 10, DecimalPointChar: ".", ImpliedDecimalDigits: 0),
			new IndicatorPreset(
				Id: "sipel-onix-f0",
				Name: "SIPEL Onix / S300 — F0 neto-movimiento",
				Models: "Onix, S300 (F0)",
				Notes: "Trama STX + 'M' (movimiento) o espacio + espacio + neto(8) + CR LF + ETX. COM1 viene de fábrica en Modbus a 115200: usar COM2 a COM5 (COM3 viene de fábrica en PC + F0 + continuo).",
				BaudRate: 9600, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "ETX", StartByte: "STX",
				GrossStart: 3, GrossLength: 8, DecimalPointChar: ".", ImpliedDecimalDigits: 0,
				StatusPosition: 1, StatusMotionChars: "M"),
			new IndicatorPreset(
				Id: "sipel-neo-f0",
				Name: "SIPEL Neo — FI=0",
				Models: "Neo (FI=0)",
				Notes: "Trama STX + estado + neto(9) + CR LF + ETX. De fábrica viene RE=NO y TI=MAN: poner RE=PC y TI=CON.",
				BaudRate: 9600, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "ETX", StartByte: "STX",
				GrossStart: 2, GrossLength: 9, DecimalPointChar: ".", ImpliedDecimalDigits: 0,
				StatusPosition: 1, StatusMotionChars: "M"),
			new IndicatorPreset(
				Id: "st-gs",
				Name: "Formato \"ST,GS,\" (S10 formato B / GaMa D2002E Modo 3)",
				Models: "SIPEL S10 (F4.1.1=2), GaMa D2002E (Modo 3)",
				Notes: "Trama \"ST,GS,\" + peso de 8 caracteres con signo y punto + unidad + CR LF. El S10 viene de fábrica sin salida serie (F4.1.1=0).",
				BaudRate: 9600, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "CRLF", StartByte: null,
				GrossStart: 6, GrossLength: 8, DecimalPointChar: ".", ImpliedDecimalDigits: 0,
				StatusPosition: 0, StatusMotionChars: "U"),
			new IndicatorPreset(
				Id: "cardinal-sb400",
				Name: "Cardinal / Ingapsa — SB-400",
				Models: "Cardinal 748 (Sb400?=YES), Ingapsa 768 (con=1)",
				Notes: "Trama: signo + peso (6 dígitos, con punto si corresponde) + unidad + G/N + estado + CR. El manual no dice la velocidad por defecto: verificarla en el indicador (se carga 9600).",
				BaudRate: 9600, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "CR", StartByte: null,
				GrossStart: 0, GrossLength: 8, DecimalPointChar: ".", ImpliedDecimalDigits: 0),
			new IndicatorPreset(
				Id: "gama-a12",
				Name: "GaMa A12 — transmisión continua",
				Models: "GaMa A12 (P5=2)",
				Notes: "Trama: byte de estado + 6 dígitos + CR. Velocidad de fábrica 1200 (P3=4). Definir \"Decimales implícitos\" según la báscula.",
				BaudRate: 1200, DataBits: 8, Parity: "None", StopBits: 1, EndSequence: "CR", StartByte: null,
				GrossStart: 1, GrossLength: 6, DecimalPointChar: null, ImpliedDecimalDigits: 0,
				StatusPosition: 0, StatusBit: 2, StatusBitMeansStable: true),
			new IndicatorPreset(
				Id: "ohaus",
				Name: "Ohaus (balanzas de laboratorio)",
				Models: "Ohaus Analytical Plus (AP); otras Ohaus con el mismo formato de impresión",
				Notes: "Trama: peso de 10 caracteres con signo y punto + modo/unidad + estabilidad ('?' = inestable) + CR LF. Puerto de fábrica 2400, 7 bits, sin paridad, 2 stop. Solo transmite con CTS (pin 5) activo y hay que activar la salida continua (comando C/CP). Coincide con la configuración de banco de Mirerel.",
				BaudRate: 2400, DataBits: 7, Parity: "None", StopBits: 2, EndSequence: "CRLF", StartByte: null,
				GrossStart: 0, GrossLength: 10, DecimalPointChar: ".", ImpliedDecimalDigits: 0,
				StatusPosition: 16, StatusMotionChars: "?"),
			new IndicatorPreset(
				Id: "kretz-novel",
				Name: "Kretz Novel (comercial)",
				Models: "Kretz Novel",
				Notes: "Trama STX + peso \"XX.XXX\" + CR + precio + CR + importe + CR, 2 veces por segundo y solo con peso estable. Con STX como inicio de trama, las líneas de precio e importe se descartan automáticamente.",
				BaudRate: 9600, DataBits: 8, Parity: "None", StopBits: 2, EndSequence: "CR", StartByte: "STX",
				GrossStart: 1, GrossLength: 6, DecimalPointChar: ".", ImpliedDecimalDigits: 0)
		};
	}
}
