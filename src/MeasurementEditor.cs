/*
 * Lets a channel's measurement settings be edited as a property sheet. ChannelEditor exposes each
 * field of a cloned ChannelProfile with category, display-name and description attributes.
 * ModeConverter shows MeasurementMode values by the display names in MeasurementNames, which are
 * looked up by the enum's integer value, instead of by enum identifiers.
 */
using System;using System.ComponentModel;using System.Globalization;
namespace PC_MAIN{internal static class MeasurementNames{public static readonly string[] All={"ADC 原码","桥路电压 mV","桥路输出 mV/V","线性标定应变","1/4 桥（I 型）","半桥弯曲（II 型）","全桥弯曲（I 型）"};public static string Of(MeasurementMode mode){return All[(int)mode];}}
/// <summary>
/// Strings that match a display name exactly convert to the mode at that index. Any other value
/// goes to the base enum conversion.
/// </summary>
public sealed class ModeConverter:EnumConverter{public ModeConverter():base(typeof(MeasurementMode)){}public override object ConvertTo(ITypeDescriptorContext c,CultureInfo culture,object value,Type destination){return destination==typeof(string)&&value is MeasurementMode ? MeasurementNames.Of((MeasurementMode)value) : base.ConvertTo(c,culture,value,destination);}public override object ConvertFrom(ITypeDescriptorContext c,CultureInfo culture,object value){if(value is string){int i=Array.IndexOf(MeasurementNames.All,(string)value);if(i>=0)return (MeasurementMode)i;}return base.ConvertFrom(c,culture,value);}}
/// <summary>
/// Every property reads and writes the object from Clone held in Value rather than the profile
/// passed in. The caller takes Value to keep the edits.
/// </summary>
internal sealed class ChannelEditor{public readonly ChannelProfile Value;public ChannelEditor(ChannelProfile value){Value=value.Clone();}
 /// <summary>
 /// The numeric prefixes on category names make the alphabetical category order follow 01–08.
 /// Setting a different Mode clears Confirmed and Tared, while setting the same mode leaves both as
 /// they are.
 /// </summary>
 [Category("01 通道")][DisplayName("通道名称")]public string Name{get{return Value.Name;}set{Value.Name=value;}}[Category("01 通道")][DisplayName("启用通道")]public bool Enabled{get{return Value.Enabled;}set{Value.Enabled=value;}}[Category("01 通道")][DisplayName("测量模式")][TypeConverter(typeof(ModeConverter))]public MeasurementMode Mode{get{return Value.Mode;}set{if(Value.Mode!=value){Value.Mode=value;Value.Confirmed=false;Value.Tared=false;}}}[Category("01 通道")][DisplayName("已确认测量链")][Description("确认实际接法、标定标度、激励及灵敏系数后勾选。此处不切换硬件桥路或增益。")]public bool Confirmed{get{return Value.Confirmed;}set{Value.Confirmed=value;}}
 /// <summary>
 /// Calibration values are stored as entered, with no range or sign check here.
 /// </summary>
 [Category("02 电压标定")][DisplayName("桥路标度 µV/count")][Description("原码至输入端桥路电压的实测标度，包含 ADC、PGA 及外部放大器的影响。不能直接用默认值测量。")]public double MicrovoltsPerCount{get{return Value.MicrovoltsPerCount;}set{Value.MicrovoltsPerCount=value;}}[Category("02 电压标定")][DisplayName("电压偏置 µV")]public double InputOffsetUv{get{return Value.InputOffsetUv;}set{Value.InputOffsetUv=value;}}[Category("02 电压标定")][DisplayName("极性 ±1")]public double Polarity{get{return Value.Polarity;}set{Value.Polarity=value;}}
 /// <summary>
 /// A null wiring record is shown as an empty string.
 /// </summary>
 [Category("03 桥路")][DisplayName("实际接线记录")][Description("记录实物端子通道、桥臂/跳线、应变片位置与受力方向。与工程和原始记录一并保存。软件不切换硬件桥路。")]public string WiringDescription{get{return Value.WiringDescription??"";}set{Value.WiringDescription=value;}}[Category("03 桥路")][DisplayName("灵敏系数 GF")]public double GaugeFactor{get{return Value.GaugeFactor;}set{Value.GaugeFactor=value;}}[Category("03 桥路")][DisplayName("实际激励 V")]public double Excitation{get{return Value.Excitation;}set{Value.Excitation=value;}}[Category("03 桥路")][DisplayName("应变片阻值 Ω")]public double GaugeOhms{get{return Value.GaugeOhms;}set{Value.GaugeOhms=value;}}[Category("03 桥路")][DisplayName("引线电阻 Ω")][Description("四分之一桥和半桥 II 型使用 1+RL/Rg 修正；全桥 I 型不使用。")]public double LeadOhms{get{return Value.LeadOhms;}set{Value.LeadOhms=value;}}
 [Category("04 线性应变标定")][DisplayName("K με/count")]public double LinearSlope{get{return Value.LinearSlope;}set{Value.LinearSlope=value;}}[Category("04 线性应变标定")][DisplayName("B με")]public double LinearOffset{get{return Value.LinearOffset;}set{Value.LinearOffset=value;}}
 /// <summary>
 /// ZeroRaw is kept when a mode change clears Tared, so re-enabling Tared uses the old value.
 /// </summary>
 [Category("05 零点平衡")][DisplayName("启用零点平衡")]public bool Tared{get{return Value.Tared;}set{Value.Tared=value;}}[Category("05 零点平衡")][DisplayName("平衡原码均值")]public double ZeroRaw{get{return Value.ZeroRaw;}set{Value.ZeroRaw=value;}}
 [Category("06 材料（线弹性）")][DisplayName("弹性模量 GPa")][Description("仅用于该通道的单轴应力估算，请输入实际材料参数。")]public double YoungGpa{get{return Value.YoungGpa;}set{Value.YoungGpa=value;}}[Category("06 材料（线弹性）")][DisplayName("泊松比")]public double Poisson{get{return Value.Poisson;}set{Value.Poisson=value;}}
 /// <summary>
 /// The limits are stored as entered; nothing here checks that the low limit is below the high one.
 /// </summary>
 [Category("07 超限")][DisplayName("启用超限检测")]public bool AlarmEnabled{get{return Value.AlarmEnabled;}set{Value.AlarmEnabled=value;}}[Category("07 超限")][DisplayName("报警下限（当前单位）")]public double AlarmLow{get{return Value.AlarmLow;}set{Value.AlarmLow=value;}}[Category("07 超限")][DisplayName("报警上限（当前单位）")]public double AlarmHigh{get{return Value.AlarmHigh;}set{Value.AlarmHigh=value;}}
 /// <summary>
 /// Free text, passed through unchanged.
 /// </summary>
 [Category("08 备注")][DisplayName("备注")]public string Notes{get{return Value.Notes;}set{Value.Notes=value;}}}
}
