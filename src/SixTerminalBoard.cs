/*
 * Maps the eight zero-based protocol channels, which arrive in ADC read order, to the board's
 * numbered terminal channels and connectors. It also supplies nominal conversion settings and
 * operator help text built on that mapping. TerminalChannel is the single lookup, and Connector
 * and ApplyNominal go through it, so an out-of-range channel throws from all three.
 */
using System;
using System.Windows.Forms;

namespace PC_MAIN
{
    internal static class SixTerminalBoard
    {
        /// <summary>
        /// Example: protocol CH1 (0) maps to terminal 4, and CH5 (4) maps to terminal 5.
        /// </summary>
        public static int TerminalChannel(int wireChannel)
        {
            if (wireChannel < 0 || wireChannel > 7) throw new ArgumentOutOfRangeException("wireChannel");
            return TerminalOrder[wireChannel];
        }

        public static string Connector(int wireChannel)
        {
            int terminal = TerminalChannel(wireChannel);
            // Terminals share connectors in pairs: 1–2, 3–4, 5–6 and 7–8. Odd terminals use the
            // even pins and even terminals the odd pins, so wire channel 0 (terminal 4) gives
            // U27's odd pins.
            string connector = terminal <= 2 ? "U37" : terminal <= 4 ? "U27" : terminal <= 6 ? "U28" : "U30";
            return connector + " / " + (terminal % 2 == 1 ? "偶数脚 2/4/6/8/10/12" : "奇数脚 1/3/5/7/9/11");
        }

        public static void ApplyNominal(ChannelProfile c, int wireChannel)
        {
            int terminal = TerminalChannel(wireChannel);
            c.MicrovoltsPerCount = 0.005913159203907801;
            c.InputOffsetUv = -24801.587301587304;
            c.Excitation = 5.0;
            c.GaugeOhms = 120.0;
            c.LeadOhms = 0.0;
            c.Polarity = 1.0;
            // Clearing Confirmed, Tared and ZeroRaw leaves the channel as unconfirmed and
            // unbalanced, so an earlier zero point is not applied to the new scaling.
            c.Confirmed = false;
            c.Tared = false;
            c.ZeroRaw = 0.0;
            // Convert never reads MicrovoltsPerCount or InputOffsetUv in Raw or LinearStrain, so
            // those modes move to VoltageMv to use these values. Other modes keep their choice.
            if (c.Mode == MeasurementMode.Raw || c.Mode == MeasurementMode.LinearStrain) c.Mode = MeasurementMode.VoltageMv;
            c.WiringDescription = "六端子图纸 2026-11-08；协议 CH" + (wireChannel + 1) + " / 端子通道 " + terminal +
                "；" + Connector(wireChannel) + "。请补充实际桥型、跳线及应变片位置。";
        }

        // The current firmware stores raw frames in ADC read order. This is deliberately an explicit
        // protocol/source assumption rather than a guessed physical wiring assumption.
        private static readonly int[] TerminalOrder = { 4, 3, 2, 1, 5, 6, 7, 8 };

        /// <summary>
        /// The channel table in this text is written by hand. It must be edited whenever
        /// TerminalOrder or Connector changes, or the dialog will contradict the mapping.
        /// </summary>
        public static readonly string HelpText =
            "六端子板接线与软件换算\r\n\r\n" +
            "桥路由端子接线组成。软件测量模式只决定换算公式，不发送桥路切换、激励调压或增益切换命令。以下按 2026-11-08 原理图整理，实物丝印及导通关系应核对。\r\n\r\n" +
            "端子功能（每路从上到下）\r\n" +
            "B+：经板内 120 Ω 电阻连接 C，用于补桥。\r\n" +
            "C ：EXC+，桥路激励正端，图纸标称约 5 V，使用实测值。\r\n" +
            "D+：板内两只 120 Ω 电阻的中点，作为半激励参考。\r\n" +
            "A ：GND2，桥路激励负端。\r\n" +
            "D ：信号负端，网络 SxA，经滤波进入 AD8221 的负输入。\r\n" +
            "B ：信号正端，网络 SxB，经滤波进入 AD8221 的正输入。\r\n\r\n" +
            "典型外接拓扑（断电接线；电阻必须与补桥配置匹配）\r\n" +
            "1/4 桥：短接 B—B+、D—D+；一片 120 Ω 应变片接 B—A。构成三只板内固定电阻和一片外接应变片的桥路。默认引线修正为 0，远端长线需要按实际线制验证后标定。\r\n" +
            "半桥：短接 D—D+，B+ 悬空；两只外接桥臂分别接 C—B、B—A。选择半桥弯曲 II 型还要求两片的方向和受力满足等量反向拉压，不能仅按两片数量选择。\r\n" +
            "全桥：B+、D+ 悬空；四个外接桥臂为 C—D、D—A、C—B、B—A，或完整桥式传感器的激励 ± 接 C/A、信号 ± 接 B/D。全桥弯曲 I 型只用于相应的四片弯曲布置；载荷传感器应优先采用其校准结果。\r\n\r\n" +
            "120 Ω 是板内补桥标称值。350 Ω 应变片不能直接套用上述 120 Ω 四分之一桥接法；需匹配补桥电阻或采用合适的外接完整桥路。信号正负与软件应变正负需用已知拉/压工况确认。\r\n\r\n" +
            "通道对应（当前固件按 ADC 顺序传输，软件不重排原始数据）\r\n" +
            "协议 CH1 / ADC0 → 端子通道 4 → U27 奇数脚\r\n" +
            "协议 CH2 / ADC1 → 端子通道 3 → U27 偶数脚\r\n" +
            "协议 CH3 / ADC2 → 端子通道 2 → U37 奇数脚\r\n" +
            "协议 CH4 / ADC3 → 端子通道 1 → U37 偶数脚\r\n" +
            "协议 CH5 / ADC4 → 端子通道 5 → U28 偶数脚\r\n" +
            "协议 CH6 / ADC5 → 端子通道 6 → U28 奇数脚\r\n" +
            "协议 CH7 / ADC6 → 端子通道 7 → U30 偶数脚\r\n" +
            "协议 CH8 / ADC7 → 端子通道 8 → U30 奇数脚\r\n" +
            "奇数脚从上到下为 1/3/5/7/9/11；偶数脚为 2/4/6/8/10/12，均依次对应 B+/C/D+/A/D/B。应逐路施加已知输入确认实板对应。\r\n\r\n" +
            "测量链和标定\r\n" +
            "图纸 AD8221 的 Rg=1 kΩ，对应标称增益 50.4；ADR3425 参考 2.5 V，当前源码 ADC PGA=1。可在通道对话框填入图纸标称电压参数作为标定起点。\r\n" +
            "R38/R42 均标 10 kΩ 推算偏置为 1.25 V，但图内旧备注写 0.625 V，需实测 REF1V2；图纸标称值保持未确认，不直接作为有效应变量。\r\n" +
            "逐通道进行电压或应变参考标定，记录实际接线、GF、激励、极性和传感器布置，确认测量链，再在已知参考状态平衡。接线记录随工程及原始数据文件头保存。\r\n" +
            "桥路无载荷平衡不能替代标定，也不能修复硬件超量程。10 kSPS 是采样率，不等于 10 kHz 测量带宽。";
    }
}
