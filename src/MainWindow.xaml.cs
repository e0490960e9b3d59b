/*
 * Builds a WPF window that lists AWS regions, measures the round-trip time to each one, and writes
 * a Windows Firewall rule that blocks outbound UDP to the regions the user did not tick. Region
 * rows come from joining a built-in table of region codes and display names with the EC2 prefixes
 * in a local ip-ranges.json. The update button can re-download and check that file. The latency
 * test runs one background task per region; each task sends up to ten small UDP probes and reduces
 * the round-trip samples to one figure through an outlier filter. All handlers share the
 * DataGrid's ItemsSource, a List of RegionInfo, as their common state, and the lock step makes
 * sure the firewall-related services are enabled and started before it changes any rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Windows.Controls;
using System.Text;
using Microsoft.Win32;
using WindowsFirewallHelper;
using WindowsFirewallHelper.FirewallRules;
using WindowsFirewallHelper.Addresses;
using Newtonsoft.Json;

namespace BF6_Region_Lock
{
    public partial class MainWindow : Window
    {
        // 硬编码的AWS区域数据
        private static readonly string regionDataText = "";
        
        /// <summary>
        /// Table in INI form that maps region codes to display names. Only codes listed here get a
        /// row of their own, and the parser below skips the section header and blank lines.
        /// Prefixes from any other region are pooled into the catch-all row.
        /// </summary>
        private static readonly string awsIniText = @"[aws]
ap-northeast-1 = 日本东京
af-south-1 = 南非
ap-southeast-1 = 新加坡
sa-east-1 = 巴西圣保罗
ap-east-1 = 香港
ap-southeast-2 = 澳大利亚
eu-central-1 = 德国
eu-west-2 = 英国
us-east-2 = 美国东部2
ap-south-1 = 印度
eu-north-1 = 瑞典
ap-northeast-2 = 韩国
us-west-1 = 美国西部1
us-west-2 = 美国西部2
eu-west-1 = 爱尔兰
me-south-1 = 中东巴林
";

        /// <summary>
        /// Fills the grid once at startup. When ip-ranges.json is missing next to the executable,
        /// the grid starts empty and the lock button reports that there is no data.
        /// </summary>
        public MainWindow()
        {
            // Must run first, because RegionDataGrid is created by the XAML that this call loads.
            InitializeComponent();
            var regions = LoadRegionDataFromText(regionDataText);
            RegionDataGrid.ItemsSource = regions;
        }

        // 解析IP区域配置数据
        private List<RegionInfo> LoadRegionDataFromText(string unused)
        {
            // Three working collections: region code to display name from the INI text, display
            // name to the aggregated row, and the prefixes whose region has no entry in the table.
            var awsDict = new Dictionary<string, string>();
            var result = new Dictionary<string, RegionInfo>();
            var unknown = new List<string>();
            // 1. 读取INI
            using (var reader = new StringReader(awsIniText))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Trimming first lets indented headers and comments still be recognised by the
                    // StartsWith checks.
                    line = line.Trim();
                    if (line.StartsWith("[") || string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                        continue;
                    var idx = line.IndexOf('=');
                    // idx > 0 rejects lines with no '=' as well as lines with an empty key; a
                    // repeated key overwrites the earlier name.
                    if (idx > 0)
                    {
                        var code = line.Substring(0, idx).Trim();
                        var name = line.Substring(idx + 1).Trim();
                        awsDict[code] = name;
                    }
                }
            }
            
            // 2. 查找本地的ip-ranges.json
            string localJson = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ip-ranges.json");
            if (!File.Exists(localJson))
            {
                // 如果没有ip-ranges.json，返回空列表，不从awsIniText加载
                return new List<RegionInfo>();
            }
            
            // 3. 用ip-ranges.json补充
            string jsonStr = File.ReadAllText(localJson, Encoding.UTF8);
            // Parsed as a dynamic JObject, so a missing member comes back as null instead of
            // throwing, and the null checks below rely on that.
            dynamic root = JsonConvert.DeserializeObject(jsonStr);
            var prefixes = root["prefixes"];
            foreach (var item in prefixes)
            {
                string ip = item["ip_prefix"] != null ? (string)item["ip_prefix"] : null;
                string region = item["region"] != null ? (string)item["region"] : null;
                string service = item["service"] != null ? (string)item["service"] : null;
                // Keeps only entries that have both a prefix and a region and whose service name
                // contains EC2; for example, a service of EC2 passes and one of S3 does not.
                if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(region) && service.Contains("EC2"))
                {
                    if (awsDict.ContainsKey(region))
                    {
                        string location = awsDict[region];
                        // Rows are keyed by display name rather than by code. The first prefix
                        // seeds Host, and each later one is appended after a comma, so Host grows
                        // like "p1, p2, p3".
                        if (!result.ContainsKey(location))
                            result[location] = new RegionInfo { RegionCode = region, Location = location, Host = ip, NetworkQuality = 0, Latency = "" };
                        else
                            result[location].Host += ", " + ip;
                    }
                    else
                    {
                        // Prefixes whose region is not in the table are collected instead of
                        // dropped, so they still appear in the single catch-all row built below.
                        unknown.Add(ip);
                    }
                }
            }
            // 4. 合并无区域IP
            if (unknown.Count > 0)
            {
                // The catch-all row gets the code "other", and the network test builds its host
                // name from that code just as it does for every other row.
                result["其他"] = new RegionInfo
                {
                    RegionCode = "other",
                    Location = "其他",
                    Host = string.Join(", ", unknown),
                    NetworkQuality = 0,
                    Latency = ""
                };
            }
            // 按区域名称排序，"其他"区域放在最后
            return result.Values.OrderBy(r => r.Location == "其他" ? 1 : 0).ThenBy(r => r.Location).ToList();
        }

        // 防火墙锁区
        private void LockRegionButton_Click(object sender, RoutedEventArgs e)
        {
            // Every rule is created under this one name, which is how later clicks find and
            // replace the previous rule.
            string ruleName = "BF6_Region_Lock";
            // Service setup runs before any data check. If it fails or the elevation prompt is
            // refused, the handler stops without changing any firewall rules.
            if (!CheckAndStartServices()) return;
            
            // The as-cast depends on ItemsSource always holding a List. The constructor, the sort
            // after testing and the update handler all assign List results.
            var dataList = RegionDataGrid.ItemsSource as List<RegionInfo>;
            if (dataList == null || dataList.Count == 0) 
            {
                MessageBox.Show("无区域数据！", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            try
            {
                var firewall = FirewallManager.Instance;
                // 清理旧规则
                foreach (var r in firewall.Rules.Where(r => r.Name == ruleName).ToList())
                    firewall.Rules.Remove(r);
                // 收集勾选的区域
                var selectedRegions = dataList.Where(r => r.IsSelected).ToList();
                // Old rules are removed before this check, so clicking with nothing ticked works
                // as an unlock.
                if (selectedRegions.Count == 0)
                {
                    MessageBox.Show("已移除防火墙规则。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var ipList = new List<string>();
                // The block list is built from the rows that are not ticked. Ticked regions stay
                // reachable, and every other row, including the catch-all row when it is unticked,
                // is blocked.
                foreach (var region in dataList)
                {
                    if (!region.IsSelected && !string.IsNullOrWhiteSpace(region.Host))
                    {
                        var ips = region.Host.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(ip => ip.Trim()).Where(ip => !string.IsNullOrEmpty(ip));
                        ipList.AddRange(ips);
                    }
                }
                // The list is empty when every row is ticked or the unticked rows have no hosts.
                // Nothing is blocked in that case, and the old rule has already been removed.
                if (ipList.Count == 0)
                {
                    MessageBox.Show("未勾选任何区域，未进行锁区。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Each host string becomes a firewall address: entries with a slash become a
                // network address with a mask, and all others become a single address. A parse
                // failure throws and lands in the catch below, after the old rule was already
                // removed.
                IAddress[] addresses = ipList.Select(ip => {
                    if(ip.Contains("/"))
                    {
                        // CIDR格式，如 52.93.178.234/32
                        var parts = ip.Split('/');
                        var networkAddr = System.Net.IPAddress.Parse(parts[0]);
                        var prefixLength = byte.Parse(parts[1]);
                        
                        // 计算子网掩码
                        var subnetBytes = new byte[4];
                        // The mask is built as four bytes, so this branch handles IPv4 prefixes.
                        // For /20, fullBytes is 2 and remainingBits is 4, which gives FF FF F0 00,
                        // that is 255.255.240.0. For /32, all four bytes are FF and the
                        // partial-byte step is skipped.
                        var fullBytes = prefixLength / 8;
                        var remainingBits = prefixLength % 8;
                        
                        for(int i = 0; i < fullBytes && i < 4; i++)
                        {
                            subnetBytes[i] = 0xFF;
                        }
                        
                        // fullBytes < 4 keeps the index inside the four-byte array for prefix
                        // lengths of 32 or more, and remainingBits 0 means the boundary falls on a
                        // whole byte.
                        if(fullBytes < 4 && remainingBits > 0)
                        {
                            // The shift leaves the top remainingBits set: with 4 bits, 0xFF << 4
                            // is 0xFF0, which the byte cast truncates to 0xF0.
                            subnetBytes[fullBytes] = (byte)(0xFF << (8 - remainingBits));
                        }
                        
                        var subnetMask = new System.Net.IPAddress(subnetBytes);
                        return (WindowsFirewallHelper.IAddress)new NetworkAddress(networkAddr, subnetMask);
                    }
                    else 
                    {
                        // 单IP
                        return new SingleIP(System.Net.IPAddress.Parse(ip));
                    }
                }).ToArray();
                // A single rule covers all three profiles and blocks outbound traffic only, so it
                // does not filter inbound packets from the blocked ranges.
                var rule = new FirewallWASRule(
                    ruleName,
                    FirewallAction.Block,
                    FirewallDirection.Outbound,
                    FirewallProfiles.Domain | FirewallProfiles.Private | FirewallProfiles.Public
                );
                rule.Protocol = FirewallProtocol.UDP;
                rule.RemoteAddresses = addresses;
                rule.RemotePorts = new ushort[] { 21000 };
                // Range(21000, 300) yields the 300 ports 21000 through 21299, and only UDP to
                // those remote ports is blocked.
                rule.RemotePorts = Enumerable.Range(21000, 300).Select(p => (ushort)p).ToArray();
                firewall.Rules.Add(rule);
                // The success message names the ticked regions, which are the ones left reachable.
                var selectedRegionNames = string.Join(", ", selectedRegions.Select(r => r.Location));
                MessageBox.Show($"防火墙操作成功，匹配区域已锁定在: {selectedRegionNames}", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure in the try block, including an invalid prefix, leaves the old rule
                // deleted and no new rule added.
                MessageBox.Show("防火墙操作失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 网络检测
        private void TestNetworkButton_Click(object sender, RoutedEventArgs e)
        {
            // After an earlier test run, this is the sorted list that the previous run assigned.
            var regionList = RegionDataGrid.ItemsSource as List<RegionInfo>;
            if (regionList == null) return;
            
            var btn = sender as Button;
            // The button stays disabled until the final sort runs on the UI thread.
            btn.IsEnabled = false;
            
            // 重置所有延迟显示
            foreach(var region in regionList)
            {
                // Clearing old values first means that rows which have not answered yet show blank
                // instead of stale results.
                region.Latency = "";
                region.NetworkQuality = 0;
            }
            RegionDataGrid.Items.Refresh();
            
            // 异步执行，等全部区域测试完成后再按延迟排序
            Task.Run(() =>
            {
                var tasks = new List<Task>();
                foreach (var region in regionList)
                {
                    // One task per region, all running in parallel. Each task changes only its own
                    // RegionInfo from a pool thread, and only the grid refresh is sent to the UI
                    // thread through Dispatcher.Invoke.
                    var task = Task.Run(() => {
                        // 1) 用区域代码反推test服务器FQDN，如 ap-northeast-1 -> gamelift-ping.ap-northeast-1.api.aws
                        var fqdn = $"gamelift-ping.{region.RegionCode}.api.aws";
                        
                        // 2) 测试本区域，每收到回包即刷新临时结果
                        TestRegionWithFixedHost(region, fqdn, () => {
                            // 每收到一次回包，就立即刷新（非重排序）
                            Dispatcher.Invoke(() => RegionDataGrid.Items.Refresh());
                        });
                    });
                    tasks.Add(task);
                }
                
                // 全部完成（异常已在内部吞掉）
                Task.WhenAll(tasks).ContinueWith(_ =>
                {
                    // ContinueWith fires once every region task has finished. The continuation
                    // runs on a pool thread, so the UI work is sent back through the Dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        // 按延迟从小到大排序，"默认"区域始终在第一行
                        var sortedList = regionList
                            .OrderBy(r => r.RegionCode.Equals("default", StringComparison.OrdinalIgnoreCase) ? 0 : 1) // 默认区域优先
                            .ThenBy(r => {
                                // Sort key: rows with code "default" come first with key 0, then
                                // rows ordered by their parsed latency, so "42 ms" becomes 42.
                                // Timeouts, blanks and unparsable text get Int64.MaxValue and sink
                                // to the bottom, and because OrderBy is stable, ties keep their
                                // previous order.
                                if (r.RegionCode.Equals("default", StringComparison.OrdinalIgnoreCase))
                                    return 0; // 默认区域延迟设为0
                                
                                if (!string.IsNullOrEmpty(r.Latency) && r.Latency != "超时")
                                {
                                    long lat;
                                    if (long.TryParse(r.Latency.Replace(" ms", "").Trim(), out lat))
                                    {
                                        return lat; // 按实际延迟排序
                                    }
                                }
                                return Int64.MaxValue; // 超时或无效延迟排在最后
                            })
                            .ToList();
                        // The new list replaces ItemsSource. It holds the same RegionInfo objects,
                        // so later clicks see the sorted order with the same IsSelected flags.
                        RegionDataGrid.ItemsSource = sortedList;
                        RegionDataGrid.Items.Refresh();
                        btn.IsEnabled = true;
                        MessageBox.Show("网络质量检测完成！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                });
            });
        }

        // 使用固定服务器进行网络质量评估  
        private void TestRegionWithFixedHost(RegionInfo region, string testHost, Action onPacketReceived = null)
        {
            // Probes port 7770 on the first resolved address and writes NetworkQuality and Latency
            // into the row, both after each accepted reply and once more at the end.
            // NetworkQuality is ten points per accepted reply, so it ranges from 0 to 100. A blank
            // host leaves the row untouched.
            if (string.IsNullOrWhiteSpace(testHost))
                return;

            byte[] knockData = HexToBytes("70696E67"); // "ping" 的十六进制渲染

            int successCount = 0;
            var rtts = new List<double>();

            try
            {
                // Only the first DNS result is used. A lookup failure or an empty result throws,
                // is caught by the outer handler, and the row ends up with the timeout label.
                var ipEp = new IPEndPoint(Dns.GetHostAddresses(testHost)[0], 7770);

                using (var udp = new UdpClient())
                {
                    // Receive waits at most 1.5 s, so a region that never answers takes about 10 ×
                    // 1.5 + 9 × 0.3 + 10 × 0.1 = 18.7 s.
                    udp.Client.ReceiveTimeout = 1500;
                    udp.Client.SendTimeout = 1000;

                    // 发送前先做一次安全清理
                    SafeClearReceiveBuffer(udp);
                    Thread.Sleep(10);

                    const int numTests = 10;
                    for (int i = 0; i < numTests; i++)
                    {
                        try
                        {
                            if (i > 0) Thread.Sleep(300); // 包之间的间隔
                            // 丢弃上一个探测超时后才到的回包，免得被当作本次的回包
                            SafeClearReceiveBuffer(udp);

                            // 探测包：4 字节 "ping" + 4 字节计数器
                            var packet = new byte[knockData.Length + 4];
                            Array.Copy(knockData, 0, packet, 0, knockData.Length);
                            // BitConverter writes the counter in machine byte order, so on a
                            // little-endian machine probe 1 ends with 01 00 00 00.
                            BitConverter.GetBytes(i).CopyTo(packet, knockData.Length);

                            IPEndPoint remote = null;
                            byte[] data = null;

                            // -------- 只这一段计时：send -> receive -------
                            long sendTs = Stopwatch.GetTimestamp();
                            // The timestamp is taken right before Send, so the measured span
                            // covers only the send, the network round trip and the blocking
                            // receive.
                            udp.Send(packet, packet.Length, ipEp);

                            try
                            {
                                // A reply from any sender is accepted and the counter is not
                                // compared, so matching replies to probes relies on the buffer
                                // being drained before each send.
                                data = udp.Receive(ref remote);  // 若服务器无应答，会超时
                                long recvTs = Stopwatch.GetTimestamp();

                                // 任何非空回包都接受
                                if (data != null && data.Length > 0)
                                {
                                    // Converts ticks to milliseconds: for example, 420,000 ticks
                                    // at a 10 MHz Stopwatch frequency is 42 ms.
                                    double rttMs = (double)(recvTs - sendTs) / Stopwatch.Frequency * 1000.0;

                                    // 只接受 1ms ~ 2000ms 范围内的样本
                                    if (rttMs >= 1.0 && rttMs <= 2000.0)
                                    {
                                        // Samples under 1 ms or over 2000 ms are dropped and do
                                        // not count toward the score.
                                        successCount++;
                                        rtts.Add(rttMs);

                                        // 实时更新 UI（四舍五入）
                                        region.NetworkQuality = successCount * 10;
                                        // The interim figure is recomputed from all samples so
                                        // far, so the number shown can move down or up as more
                                        // replies arrive.
                                        double bestNow = GetBestLatency(rtts);
                                        region.Latency = string.Format("{0:F0} ms", bestNow);
                                        // Because the callback uses Dispatcher.Invoke, it blocks
                                        // this worker until the grid refresh has completed.
                                        if (onPacketReceived != null) onPacketReceived();
                                    }
                                }
                            }
                            catch (SocketException socketEx)
                            {
                                // 超时/连接重置属正常情况
                                if (socketEx.SocketErrorCode != SocketError.TimedOut &&
                                    socketEx.SocketErrorCode != SocketError.ConnectionReset)
                                {
                                    // 其他错误码暂时忽略，避免噪声
                                    var _ = socketEx.SocketErrorCode;
                                }
                            }
                            catch (Exception)
                            {
                                // 单包接收异常忽略
                            }

                            // 包间隔，留点余量让远端/网络稳定
                            Thread.Sleep(100);
                        }
                        catch (Exception)
                        {
                            // 单包异常不影响整体
                            Thread.Sleep(120);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // 聚合：每个有效样本计 10 分
            region.NetworkQuality = successCount * 10;

            // The row is written once more after the loop, so a run with no accepted samples ends
            // with the timeout label, and a successful run ends with the filtered figure.
            if (successCount > 0 && rtts.Count > 0)
            {
                double bestLat = GetBestLatency(rtts);
                region.Latency = string.Format("{0:F0} ms", bestLat);   // 四舍五入
            }
            else
            {
                region.Latency = "超时";
            }

            // The final callback runs even with zero replies, so the grid shows the timeout
            // result.
            if (onPacketReceived != null) onPacketReceived();
        }

        // 使用更稳健的统计算法获取网络延迟
        private double GetBestLatency(List<double> rtts)
        {
            // Reduces RTT samples to one figure. One sample is returned as it is, and two samples
            // give the smaller one. Three or more pass through an IQR fence whose lower bound is
            // raised to at least 5 ms, and the smallest surviving sample is returned, floored at 5
            // ms.
            if (rtts.Count == 0) return 0;
            if (rtts.Count == 1) return rtts[0];
            
            var sortedRtt = rtts.OrderBy(x => x).ToList();
            
            if (sortedRtt.Count < 3)
                return sortedRtt[0];
            
            // For samples 30, 31, 32, 33 and 200: Q1 is 31, Q3 is 33 and the IQR is 2, so the
            // fences are 28 and 36. That drops 200, and 30 is returned.
            var q1 = GetPercentile(sortedRtt, 25);
            var q3 = GetPercentile(sortedRtt, 75);
            var iqr = q3 - q1;
            
            var lowerBound = q1 - 1.5 * iqr;
            var upperBound = q3 + 1.5 * iqr;
            
            // Samples below 5 ms are excluded even when they sit inside the fences. If that
            // removes every sample, for example when all replies came in under 5 ms, the median of
            // the raw samples is returned instead.
            var filteredRtts = sortedRtt.Where(x => x >= Math.Max(lowerBound, 5) && x <= upperBound).ToList();
            
            if (filteredRtts.Count == 0)
                return GetPercentile(sortedRtt, 50);
            
            // 再做一次最小延迟地板
            return Math.Max(filteredRtts.Min(), 5.0);
        }
        
        // 计算百分位数
        private double GetPercentile(List<double> sortedValues, double percentile)
        {
            // Interpolates linearly between the closest ranks of an ascending list, with
            // percentile given on a 0 to 100 scale.
            if (sortedValues.Count == 0) return 0;
            if (sortedValues.Count == 1) return sortedValues[0];
            
            // For the four values 10, 20, 30 and 40 at percentile 25, the index is 0.75, so the
            // result is 10 × 0.25 + 20 × 0.75 = 17.5.
            var index = (percentile / 100.0) * (sortedValues.Count - 1);
            var floor = (int)Math.Floor(index);
            var ceiling = (int)Math.Ceiling(index);
            
            // A whole-number index, such as index 2 for the median of five values, returns that
            // element directly.
            if (floor == ceiling)
                return sortedValues[floor];
            
            var weight = index - floor;
            return sortedValues[floor] * (1 - weight) + sortedValues[ceiling] * weight;
        }

        // 更温和的端口清理方法
        private void SafeClearReceiveBuffer(UdpClient udp)
        {
            try
            {
                // Drains queued datagrams without blocking. Only when data is waiting does it
                // switch the socket to non-blocking and read until Available is zero, and the
                // finally block restores blocking mode so the timed Receive in the probe loop
                // still waits up to its timeout.
                if (udp.Available > 0)
                {
                    udp.Client.Blocking = false; // 临时设为非阻塞
                    IPEndPoint dummy = null;
                    try
                    {
                        while (udp.Available > 0)
                        {
                            // In non-blocking mode, a stale Available count makes Receive throw
                            // WouldBlock, which the catch below absorbs instead of the call
                            // hanging.
                            udp.Receive(ref dummy);
                        }
                    }
                    catch (SocketException sockEx)
                    {
                        // 忽略，不中断
                        var _ = sockEx.SocketErrorCode;
                    }
                    finally
                    {
                        udp.Client.Blocking = true; // 恢复阻塞模式
                    }
                }
            }
            catch
            {
                // 即使出错也要恢复阻塞模式
                try { udp.Client.Blocking = true; } catch { }
            }
        }

        private static byte[] HexToBytes(string hex)
        {
            // Turns each pair of hex digits into one byte, so the input needs an even number of
            // digits; with an odd count, the last Substring call throws.
            int len = hex.Length;
            byte[] bytes = new byte[len / 2];
            for (int i = 0; i < len; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, which is why the state is checked
            // first; this lets the window be dragged by its surface.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute is needed on .NET Core to open a link in the default browser instead
            // of trying to run the string as a program.
            Process.Start(new ProcessStartInfo(
                "https://www.tool-blog.example/blog/18892") { UseShellExecute = true });
        }

        /// <summary>
        /// Downloads the range file to a .tmp file beside the executable and checks it. It then
        /// swaps the file into place, keeps the previous copy as .bak, and reloads the grid.
        /// </summary>
        private async void UpdateIpDataButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            // The button is disabled during the download and restored in the finally block,
            // whatever the outcome.
            button.IsEnabled = false;
            button.Content = "更新中...";
            
            try
            {
                // 更新IP数据
                string url = "https://ip-ranges.amazonaws.com/ip-ranges.json";
                string targetPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ip-ranges.json");
                string tempPath = targetPath + ".tmp";
                
                // DownloadFile is synchronous, so it runs on a pool thread. After the await, the
                // method continues on the UI thread, which is why the grid can be touched further
                // down.
                using (WebClient client = new WebClient())
                {
                    // 设置下载参数
                    client.Headers.Add("User-Agent", "BF6-Region-Lock/1.0");
                    
                    // 下载到临时文件
                    await Task.Run(() => client.DownloadFile(url, tempPath));
                }
                
                // 验证下载的文件
                if (!File.Exists(tempPath))
                {
                    throw new Exception("下载失败：临时文件不存在");
                }
                
                FileInfo fileInfo = new FileInfo(tempPath);
                // Files under 1024 bytes are rejected before any parsing.
                if (fileInfo.Length < 1024) // 文件太小，可能下载出错
                {
                    File.Delete(tempPath);
                    throw new Exception("下载失败：文件大小异常");
                }
                
                // 验证JSON格式
                string jsonContent = File.ReadAllText(tempPath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(jsonContent))
                {
                    File.Delete(tempPath);
                    throw new Exception("下载失败：文件内容为空");
                }
                
                // 验证是否为有效的JSON
                try
                {
                    // The parse only checks the file's shape; the reload below reads the file from
                    // disk again.
                    dynamic testJson = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonContent);
                    // This throw is a plain Exception, not a JsonException, so it passes the catch
                    // below and reaches the outer handler with its own message.
                    if (testJson["prefixes"] == null)
                    {
                        File.Delete(tempPath);
                        throw new Exception("下载失败：JSON格式不正确，缺少prefixes字段");
                    }
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    File.Delete(tempPath);
                    throw new Exception("下载失败：JSON格式无效");
                }
                
                // 备份旧文件
                if (File.Exists(targetPath))
                {
                    // The old file is copied to .bak, overwriting any earlier backup, and then
                    // deleted, because File.Move fails when the target already exists.
                    string backupPath = targetPath + ".bak";
                    File.Copy(targetPath, backupPath, true);
                    File.Delete(targetPath);
                }
                
                // 将临时文件移动到目标位置
                File.Move(tempPath, targetPath);
                
                // 重新加载区域数据
                var regions = LoadRegionDataFromText("");
                // New RegionInfo objects replace the old rows, so earlier latency results and tick
                // states are not carried over.
                RegionDataGrid.ItemsSource = regions;
                RegionDataGrid.Items.Refresh();
                
                MessageBox.Show($"IP数据更新成功！重启程序生效", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (WebException ex)
            {
                string errorMsg = "网络错误：";
                // Timeout and DNS failures get their own text; any other web error shows the
                // exception's message.
                if (ex.Status == WebExceptionStatus.Timeout)
                {
                    errorMsg += "连接超时";
                }
                else if (ex.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    errorMsg += "域名解析失败";
                }
                else
                {
                    errorMsg += ex.Message;
                }
                MessageBox.Show(errorMsg, "更新失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"更新失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // 清理临时文件
                string tempPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ip-ranges.json.tmp");
                // The path is rebuilt here because the one from the try block is out of scope.
                // This removes a partial download left behind by any failure.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
                
                button.IsEnabled = true;
                button.Content = "更新IP数据";
            }
        }
        // 响应区域行点击事件，点击行时切换复选框状态
        private void RegionDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 检查点击的是否是复选框
            var originalSource = e.OriginalSource as DependencyObject;
            // Walks up from the clicked element. If a CheckBox is among its ancestors, the
            // checkbox toggles itself, and toggling the item here as well would flip the value
            // twice.
            while (originalSource != null)
            {
                if (originalSource is CheckBox)
                {
                    // 如果点击的是复选框本身，不要额外处理
                    return;
                }
                originalSource = VisualTreeHelper.GetParent(originalSource);
            }
            
            // 点击的不是复选框，处理行点击
            var row = ItemsControl.ContainerFromElement(RegionDataGrid, e.OriginalSource as DependencyObject) as DataGridRow;
            // The row is null for clicks outside any row, such as on headers or empty space, and
            // those clicks are left alone.
            if (row != null)
            {
                var item = row.Item as RegionInfo;
                if (item != null)
                {
                    item.IsSelected = !item.IsSelected;
                    RegionDataGrid.Items.Refresh();
                    // Marking the event handled stops the grid's own handling of this press, such
                    // as row selection.
                    e.Handled = true; // 防止触发其他事件
                }
            }
        }

        // 确保所需服务设置为自动启动并启动它们
        private bool CheckAndStartServices()
        {
            // Makes sure four Windows services, MpsSvc among them, are not disabled and are
            // started. If any step throws, it shows a message and returns false.
            try
            {
                // 检查服务启动类型，如果不是自动启动则修改
                var servicesToCheck = new[] { "DcomLaunch", "RpcEptMapper", "RpcSs", "MpsSvc" };
                
                using (var localMachine = Registry.LocalMachine)
                {
                    foreach (var serviceName in servicesToCheck)
                    {
                        using (var serviceKey = localMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}"))
                        {
                            if (serviceKey != null)
                            {
                                var startValue = serviceKey.GetValue("Start");
                                // 如果不是自动启动(2)或手动启动(3)，则设置为自动启动
                                if (startValue == null || ((int)startValue != 2 && (int)startValue != 3))
                                {
                                    // Verb runas together with UseShellExecute asks for elevation.
                                    // If the user declines the prompt, Process.Start throws, which
                                    // ends in the catch and returns false.
                                    var psi = new ProcessStartInfo
                                    {
                                        FileName = "cmd.exe",
                                        Arguments = $"/c sc config {serviceName} start=auto",
                                        UseShellExecute = true,
                                        WindowStyle = ProcessWindowStyle.Hidden,
                                        Verb = "runas"
                                    };
                                    // WaitForExit makes sure the configuration change finishes
                                    // before the start commands below.
                                    Process.Start(psi).WaitForExit();
                                }
                            }
                        }
                    }
                }
                
                // 不管如何都尝试启动服务（如果已经启动会显示"已经启动"但不会出错）
                var servicesToStart = new[] { "DcomLaunch", "RpcEptMapper", "RpcSs", "MpsSvc" };
                
                foreach (var service in servicesToStart)
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/c net start {service}",
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Verb = "runas"
                    };
                    // Each start command runs in its own elevated process, so each one can raise
                    // its own elevation prompt unless the app is already elevated.
                    Process.Start(psi).WaitForExit();
                }
                
                // True means that every command was launched; the exit codes of those commands are
                // not read.
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"系统服务检查或启动失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
    }
}
