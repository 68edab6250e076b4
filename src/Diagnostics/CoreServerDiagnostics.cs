/*
 * Collects diagnostic messages from a message-queue client and turns them into live counters and
 * per-address timing statistics for a bound view. Each message received while running passes
 * through four steps in order: summing counters, recording per-message time costs, regrouping
 * every recorded cost by address, and copying the totals into notifying properties. Counter
 * snapshots and time-cost records build up in two lists until Restart or Stop clears them. Start,
 * Pause, Continue, Restart and Stop only change the running state that gates the handler; Export
 * writes the recorded time costs to a CSV file.
 */
using Bravevia.Phoenix.Messaging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using NcStudioSvc.Extension;

namespace NcStudioSvc.Diagnostics
{
    public class CoreServerDiagnostics : IDisposable, INotifyPropertyChanged
    {
        private readonly IDiagnosticClient mqClient;
        /// <summary>
        /// Threshold for the Exceed column, in the units that GetMicroSeconds returns; costs
        /// greater than or equal to it count as exceeding.
        /// </summary>
        private int filterValue = 50000;
        private readonly string IDENTITY = "NCSTUDIOSVC";
        private RunningState runningState = RunningState.Running;
        private CounterDto counterCalculate = new CounterDto();

        public CoreServerDiagnostics()
        {
            MQDiagnosticFactory factory = new MQDiagnosticFactory(new EndPoint
            {
                Type = ConnectionType.Client,
                Identity = IDENTITY
            });
            // The handler is attached before Connect, so messages that arrive as soon as the
            // connection opens are not missed.
            this.mqClient = factory.CreateMQDiagnosticClient();
            // 注册交易通知事件处理函数
            this.mqClient.DataReceived += OnDataReceived;
            this.mqClient.Connect();
        }

        private void OnDataReceived(object sender, PubMessage e)
        {
            // While Paused or Stopped, incoming messages are dropped entirely rather than
            // buffered, so nothing from that period is counted later.
            if (runningState != RunningState.Running)
                return;

            if (e is DiagnosticsPubMessage pubMessage)
            {
                // The order matters: grouping reads totalList filled by CalculateTimeCost, and
                // UpdateMonitor reads both counterCalculate and CostInfoAggregate.
                this.CalculateCounter(pubMessage);
                this.CalculateTimeCost(pubMessage);
                this.GroupTimeCostByAddress();
                this.UpdateMonitor();
            }
        }

        private readonly IList<TimeCostDto> totalList = new List<TimeCostDto>();
        private readonly IList<CounterDto> counters = new List<CounterDto>();

        /// <summary>
        /// 计算计数指标
        /// </summary>
        /// <param name="pubMessage"></param>
        private void CalculateCounter(DiagnosticsPubMessage pubMessage)
        {
            // Every message adds one snapshot, and the totals below are re-summed over all
            // snapshots since the last ClearData, so each counter is cumulative.
            counters.Add(new CounterDto
            {
                Request = pubMessage.Counter.Request,
                Response = pubMessage.Counter.Response,
                Queue = pubMessage.Counter.Queue,
                Publish = pubMessage.Counter.Publish,
                ClientError = pubMessage.Counter.ClientError,
                ServerError = pubMessage.Counter.ServerError,
                Timestamp = pubMessage.Counter.CreateTime.ToString("HH:mm:ss:fff")
            });
            counterCalculate.Request = counters?.Sum(x => x.Request) ?? 0;
            counterCalculate.Response = counters?.Sum(x => x.Response) ?? 0;
            counterCalculate.Publish = counters?.Sum(x => x.Publish) ?? 0;
            counterCalculate.Queue = counters?.Sum(x => x.Queue) ?? 0;
            counterCalculate.ClientError = counters?.Sum(x => x.ClientError) ?? 0;
            counterCalculate.ServerError = counters?.Sum(x => x.ServerError) ?? 0;
            // Throughput uses only the current message. For example, Request 30 and Publish 20
            // give 50 / 5 = 10; if the integer result is 0, such as a sum of 4, the previous
            // throughput is kept.
            int throughput = (pubMessage.Counter.Request + pubMessage.Counter.Publish) / 5;
            counterCalculate.Throughput = throughput > 0 ? throughput : counterCalculate.Throughput;
        }
        /// <summary>
        /// 计算耗时指标
        /// </summary>
        /// <param name="pubMessage"></param>
        private void CalculateTimeCost(DiagnosticsPubMessage pubMessage)
        {
            if (pubMessage.Messages == null)
                return;

            foreach (var message in pubMessage.Messages)
            {
                StringBuilder sb = new StringBuilder();
                // Reflection and dynamic are used because the concrete message type is not known
                // here; messages without an Items property get an empty address.
                if (message.GetType().GetProperty("Items") != null)
                {
                    dynamic listData = message;
                    var items = listData?.Items;
                    if (items == null)
                        continue;
                    // The address joins each item's Key, or its MethodName if it has no Key, with
                    // no separator, so items "A" and "B" give "AB".
                    foreach (var item in items)
                    {
                        if (item.GetType().GetProperty("Key") != null)
                        {
                            sb.Append(item.Key);
                        }
                        else if (item.GetType().GetProperty("MethodName") != null)
                        {
                            sb.Append(item.MethodName);
                        }
                    }
                }
                var address = sb.ToString();
                var timecost = CalculateTimeCostDto(message, address);
                // Messages whose TimeInfo is null produce no record and so never appear in the
                // grouping or the export.
                if (timecost != null)
                {
                    this.totalList.Add(timecost);
                }
            }
        }
        /// <summary>
        /// 计算交易耗时指标
        /// </summary>
        /// <param name="message"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        private static TimeCostDto CalculateTimeCostDto(RepMessage message, string address)
        {
            //如果配置不统计耗时，则返回null
            if (message.TimeInfo == null)
                return null;
            // Each stage spans from the previous timestamp to the next, running Start,
            // RequestSerialize, Request, RequestDeserialize, Queue, Execute, ResponseSerialize,
            // Response, End, so together the stages cover the same interval as
            // TransactionTimeCost.
            return new TimeCostDto
            {
                Timestamp = message.CreateTime.ToString("HH:mm:ss:fff"),
                TransactionTimeCost = (message.TimeInfo.End - message.TimeInfo.Start).GetMicroSeconds(),
                RequestSerializeTimeCost = (message.TimeInfo.RequestSerialize - message.TimeInfo.Start).GetMicroSeconds(),
                RequestTimeCost = (message.TimeInfo.Request - message.TimeInfo.RequestSerialize).GetMicroSeconds(),
                RequestDeserializeTimeCost = (message.TimeInfo.RequestDeserialize - message.TimeInfo.Request).GetMicroSeconds(),
                QueueTimeCost = (message.TimeInfo.Queue - message.TimeInfo.RequestDeserialize).GetMicroSeconds(),
                ExecuteTimeCost = (message.TimeInfo.Execute - message.TimeInfo.Queue).GetMicroSeconds(),
                ResponseSerializeTimeCost = (message.TimeInfo.ResponseSerialize - message.TimeInfo.Execute).GetMicroSeconds(),
                ResponseTimeCost = (message.TimeInfo.Response - message.TimeInfo.ResponseSerialize).GetMicroSeconds(),
                ResponseDeserializeTimeCost = (message.TimeInfo.End - message.TimeInfo.Response).GetMicroSeconds(),
                Address = address
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;
        internal BindingList<TimeCostGroupDto> CostInfoAggregate = new BindingList<TimeCostGroupDto>();
        private void GroupTimeCostByAddress()
        {
            // The whole history is regrouped on every message rather than updated step by step.
            // For costs 40000, 50000 and 60000 at one address with the default threshold: Called
            // 3, Max 60000, Min 40000, Avg 50000, Exceed 2.
            var timeCostAggregateDto = totalList.GroupBy(timeCost => timeCost.Address)
                                         .Select(g => new TimeCostGroupDto
                                         {
                                             Address = g.Key,
                                             Called = g.LongCount(),
                                             Max = g.Max(x => x.TransactionTimeCost),
                                             Avg = Convert.ToInt64(g.Average(x => x.TransactionTimeCost)),
                                             Min = g.Min(x => x.TransactionTimeCost),
                                             Exceed = g.Count(x => x.TransactionTimeCost >= filterValue)
                                         });
            // The list is cleared and refilled in place so the same BindingList instance stays
            // bound to any control using it.
            CostInfoAggregate.Clear();
            foreach (var item in timeCostAggregateDto)
            {
                CostInfoAggregate.Add(item);
            }
        }
        private void UpdateMonitor()
        {
            RequestCount = counterCalculate.Request;
            RaisePropertyChanged("RequestCount");
            ResponseCount = counterCalculate.Response;
            RaisePropertyChanged("ResponseCount");
            Thoughput = counterCalculate.Throughput;
            RaisePropertyChanged("Thoughput");
            PublishCount = counterCalculate.Publish;
            RaisePropertyChanged("PublishCount");
            TaskQueueCount = counterCalculate.Queue;
            RaisePropertyChanged("TaskQueueCount");
            ClientError = counterCalculate.ClientError;
            RaisePropertyChanged("ClientError");
            ServerError = counterCalculate.ServerError;
            RaisePropertyChanged("ServerError");

            // With no timing records yet, the three timing properties keep their previous values
            // and raise no notification.
            if (CostInfoAggregate.Count == 0)
                return;

            // This averages the per-address averages without weighting by call count: address A
            // averaging 100 over 9 calls and B averaging 300 over 1 call gives 200, not 120.
            RequestAverage = Convert.ToInt64(CostInfoAggregate?.Average(x => x.Avg));
            RaisePropertyChanged("RequestAverage");
            RequestMax = CostInfoAggregate.Max(x => x.Max);
            RaisePropertyChanged("RequestMax");
            RequestMin = CostInfoAggregate.Min(x => x.Min);
            RaisePropertyChanged("RequestMin");
        }
        #region Properties
        /// <summary>
        /// These properties change through UpdateMonitor, which raises PropertyChanged for each of
        /// them except State.
        /// </summary>
        public int RequestCount { get; set; }
        public int ResponseCount { get; set; }
        public int PublishCount { get; set; }
        public int Thoughput { get; set; }
        public int TaskQueueCount { get; set; }
        public int ClientError { get; set; }
        public int ServerError { get; set; }
        public long RequestAverage { get; set; }
        public long RequestMax { get; set; }
        public long RequestMin { get; set; }
        public string State { get; set; }

        private void RaisePropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// The new threshold applies to existing records as well, because Exceed is recomputed over
        /// all of totalList on the next message.
        /// </summary>
        public void UpdateFilterTime(int filterValue)
        {
            this.filterValue = filterValue;
        }
        private void ClearData()
        {
            // A new CounterDto replaces the totals, which also resets Throughput to its default.
            this.counterCalculate = new CounterDto();
            this.counters.Clear();
            this.CostInfoAggregate.Clear();
            this.totalList.Clear();
        }
        public void Export()
        {
            //Export as CSV
            SaveFileDialog saveFileDialog1 = new SaveFileDialog
            {
                Filter = @"Text file (*.csv)|*.csv",
                DefaultExt = ".csv"
            };
            if (saveFileDialog1.ShowDialog() != DialogResult.OK)
                return;
            string fileName = saveFileDialog1.FileName;
            // The header comes from the first record; with no records it is null, so the file
            // holds only a line break.
            File.WriteAllText(fileName, this.totalList.FirstOrDefault()?.GetHeader());
            File.AppendAllText(fileName, Environment.NewLine);
            File.AppendAllLines(fileName, this.totalList.Select(x => x.ToString()));
        }
        public void Start()
        {
            this.runningState = RunningState.Running;
            this.State = "统计-当前状态：运行中";
        }
        public void Pause()
        {
            this.runningState = RunningState.Paused;
            this.State = "统计-当前状态：暂停";
        }
        /// <summary>
        /// Same effect as Start; the data gathered before the pause is kept.
        /// </summary>
        public void Continue()
        {
            this.runningState = RunningState.Running;
            this.State = "统计-当前状态：运行中";
        }
        /// <summary>
        /// Counting goes on without interruption, but all earlier counters and time costs are
        /// discarded.
        /// </summary>
        public void Restart()
        {
            this.runningState = RunningState.Running;
            this.State = "统计-当前状态：运行中";
            this.ClearData();
        }
        public void Stop()
        {
            // Stopping discards the data as well as ignoring new messages, so the export is empty
            // afterwards until counting resumes.
            this.runningState = RunningState.Stopped;
            this.State = "统计-当前状态：已停止";
            this.ClearData();
        }

        public void Dispose()
        {
            // Only the client is disposed; the DataReceived handler stays attached to it.
            this.mqClient?.Dispose();
        }

        #endregion
    }
}
