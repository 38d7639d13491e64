/*
 * Holds dry-calibration coefficients per sensor type and uses them to correct a raw count for
 * temperature, either as a standalone calculation or while storing the chosen coefficients on an
 * instance.
 */
using System;

namespace ValraDor.Modules;

public readonly record struct AutoCalibrationCoefficients(uint Plus, uint Minus, uint CntHead)
{
	public uint TempKoeff(int temp) => temp < 0 ? Minus : Plus;
}

public sealed class AutoCalibrationData
{
	public uint Plus { get; set; }
	public uint Minus { get; set; }
	public uint CntHead { get; set; }

	public uint TempKoeff(int temp) => temp < 0 ? Minus : Plus;

	/// <summary>
	/// An unknown type yields the default struct, whose CntHead of 0 makes this return false.
	/// </summary>
	public static bool TryGetCoefficients(uint type,
		out AutoCalibrationCoefficients coefficients)
	{
		coefficients = type switch
		{
			9 => new AutoCalibrationCoefficients(6, 11, 9400),
			1 => new AutoCalibrationCoefficients(6, 11, 8800),
			3 => new AutoCalibrationCoefficients(6, 11, 7500),
			96 or 98 or 99 => new AutoCalibrationCoefficients(6, 11, 7600),
			_ => default
		};
		return coefficients.CntHead != 0;
	}

	public static double CompensateCurrentCnt(uint type, int temp, uint cnt)
	{
		if (!TryGetCoefficients(type, out var coefficients))
			throw new NotImplementedException(
				$"No dry-calibration coefficients for sensor type {type}.");

		// For example, type 9, temp 10 and cnt 24000 give 10*6 - 24000/2400 = 50, so the result is
		// 23950. A negative temperature uses Minus instead of Plus.
		var compensation = temp * (long)coefficients.TempKoeff(temp) - cnt / 2400.0;
		return cnt - compensation;
	}

	/// <summary>
	/// Also copies the chosen coefficients onto this instance. With type 9, temp 10 and cnt 24000:
	/// 2.03*(24000-9400) + 9400 - 50 = 38988.
	/// </summary>
	public uint GetHighCal(uint type, int temp, uint cnt)
	{
		if (!TryGetCoefficients(type, out var coefficients))
			throw new NotImplementedException(
				$"No dry-calibration coefficients for sensor type {type}.");

		Plus = coefficients.Plus;
		Minus = coefficients.Minus;
		CntHead = coefficients.CntHead;
		return (uint)(2.03 * ((long)cnt - CntHead) + CntHead
			- (temp * (long)TempKoeff(temp) - cnt / 2400.0));
	}
}
