/*
 * A Windows Forms window that builds, runs, resumes, cancels and serializes queries against an
 * IDataStore and lists their results in a details ListView. The two constructors pick the mode:
 * either a fresh query built from a tab control of parameter pages, or an existing continuable
 * query passed in, in which case the tab control is never created. Execute reads the selected tab,
 * asks the data store for a matching query, hooks its result and error events, sets the columns
 * and runs it. Results arrive through ResultReceived, are turned into rows on a thread-pool thread
 * and posted back to the UI thread. Every button acts on the one shared m_activeQuery, which is
 * dropped on cancel or close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

using AvigilonDotNet;

namespace DemoApp
{
	public class QueryForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Set only by the constructors. When true, Execute is refused and InitializeComponents_
        /// skips the tab control, which LayoutControls_ then detects as a null
        /// m_queryParametersTab.
        /// </summary>
        private bool m_continuingQuery;
        /// <summary>
        /// Assigned only by the data-store constructor; in continuing mode it stays null, but
        /// Execute returns before it would be used.
        /// </summary>
        private IDataStore m_dataStore;
        /// <summary>
        /// The query every button works on; null means there is none. Its ResultReceived and
        /// ErrorOccurred events are hooked when it is assigned, not when it runs.
        /// </summary>
        private IQuery m_activeQuery;
        private System.Windows.Forms.TabControl m_queryParametersTab;
        private System.Windows.Forms.Button m_executeQueryButton;
        private System.Windows.Forms.Button m_continueQueryButton;
        private System.Windows.Forms.Button m_cancelQueryButton;
        private System.Windows.Forms.Button m_serializeQueryButton;
        private System.Windows.Forms.ListView m_queryResultsList;

        /// <summary>
        /// New-query mode: m_continuingQuery is set before InitializeComponents_ because that
        /// method reads it to decide whether to build the parameter tabs. Columns are set later,
        /// once Execute knows the query's Search.
        /// </summary>
        public QueryForm( IDataStore dataStore )
        {
            m_dataStore = dataStore;
            m_continuingQuery = false;

            InitializeComponents_();

            Text = "Querying";
            Layout += OnLayout_;
        }

        /// <summary>
        /// Continuing mode: the query already exists, so its events and columns are set up here,
        /// and the Continue button is what runs it. m_dataStore is left null.
        /// </summary>
        public QueryForm( IQueryContinuable continueQuery )
        {
            m_activeQuery = continueQuery;
            m_continuingQuery = true;

            InitializeComponents_();

            m_activeQuery.ResultReceived += QueryResultHandlerDelegate_;
            m_activeQuery.ErrorOccurred += QueryErrorHandlerDelegate_;

            SetResultColumns_( m_activeQuery.Search );

            Text = "Continuing Query: " + m_activeQuery.Search.ToString();
            Layout += OnLayout_;
        }

        /// <summary>
        /// Recomputes control positions on every layout pass, such as a resize, so the tab control
        /// and list keep tracking the client area.
        /// </summary>
        private void OnLayout_( object sender, LayoutEventArgs e )
        {
            LayoutControls_();
        }

        /// <summary>
        /// Cancels any held query when the form closes and clears the field; the AvgError from
        /// Cancel is not shown here, unlike in OnCancel_.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (m_activeQuery != null)
            {
                m_activeQuery.Cancel();

                m_activeQuery = null;
            }
        }

        private void OnExecute_( object sender, EventArgs e )
        {
            // In continuing mode there are no parameter tabs and the query was built elsewhere, so
            // only Continue can run it.
            if (m_continuingQuery) 
            {
                MessageBox.Show("Resuming a query, no execution allowed");
                return;
            }

		    //
		    // clean up
		    //
            if (m_activeQuery != null) 
            {
			    // The previous query is cancelled before being replaced, and the list is cleared
			    // so old rows do not mix with the new query's rows.
			    m_activeQuery.Cancel();
                m_activeQuery = null;
            }

            m_queryResultsList.Items.Clear();			

            //
            // do the query
            //

            if ( m_activeQuery == null )
            {
                // The selected tab is matched by its caption against each tab class's static
                // GetText, then cast to that class to read its parameters. For example, choosing
                // the time tab calls QueryEventsTimeStamp with that tab's StartDateTime and
                // EndDateTime. If no caption matches, m_activeQuery stays null and nothing is run.
                if ( m_queryParametersTab.SelectedTab.Text == QueryEventAllTab.GetText() )
                {
                    QueryEventAllTab tab = (QueryEventAllTab)m_queryParametersTab.SelectedTab;

                    // Every event-query branch passes the same link mode, 0x7 cast to
                    // EventLinkMode, along with the tab's InclLinkedEvents flag.
                    m_activeQuery = m_dataStore.QueryEventsAll( (AvigilonDotNet.EventLinkMode)0x7, tab.InclLinkedEvents );
                }
                else if ( m_queryParametersTab.SelectedTab.Text == QueryEventTimeTab.GetText() )
                {
                    QueryEventTimeTab tab = (QueryEventTimeTab)m_queryParametersTab.SelectedTab;

                    m_activeQuery = m_dataStore.QueryEventsTimeStamp( tab.StartDateTime, tab.EndDateTime, (AvigilonDotNet.EventLinkMode)0x7, tab.InclLinkedEvents );
                }
                else if ( m_queryParametersTab.SelectedTab.Text == QueryEventTypesTab.GetText() )
                {
                    QueryEventTypesTab tab = (QueryEventTypesTab)m_queryParametersTab.SelectedTab;

                    m_activeQuery = m_dataStore.QueryEventsType( tab.StartDateTime, tab.EndDateTime, (AvigilonDotNet.EventLinkMode)0x7, tab.InclLinkedEvents, tab.EventTypes );
                }
                else if ( m_queryParametersTab.SelectedTab.Text == QueryEventCategoriesTab.GetText() )
                {
                    QueryEventCategoriesTab tab = (QueryEventCategoriesTab)m_queryParametersTab.SelectedTab;

                    m_activeQuery = m_dataStore.QueryEventsCategory( tab.StartDateTime, tab.EndDateTime, (AvigilonDotNet.EventLinkMode)0x7, tab.InclLinkedEvents, tab.EventCategories, tab.FilteredEventTypes );
                }
                else if ( m_queryParametersTab.SelectedTab.Text == QueryEventDeviceIdTab.GetText() )
                {
                    QueryEventDeviceIdTab tab = (QueryEventDeviceIdTab)m_queryParametersTab.SelectedTab;

                    m_activeQuery = m_dataStore.QueryEventsDeviceId( tab.StartDateTime, tab.EndDateTime, (AvigilonDotNet.EventLinkMode)0x7, tab.InclLinkedEvents, tab.DeviceIds );
                }
                else if ( m_queryParametersTab.SelectedTab.Text == QueryEventActiveTab.GetText() )
                {
                    QueryEventActiveTab tab = (QueryEventActiveTab)m_queryParametersTab.SelectedTab;

                    // QueryEventsActive takes no arguments, so no values from this tab reach the
                    // query.
                    m_activeQuery = m_dataStore.QueryEventsActive();
                }
                else if ( m_queryParametersTab.SelectedTab.Text == QueryTextTransactionsTab.GetText() )
                {
                    QueryTextTransactionsTab tab = (QueryTextTransactionsTab)m_queryParametersTab.SelectedTab;

                    // Transaction, recording and timeline queries take only a time range and an ID
                    // list; the timeline query also takes the tab's Precision.
                    m_activeQuery = m_dataStore.QueryTransactions( tab.StartDateTime, tab.EndDateTime, tab.TextSourceIds );
                }
                else if ( m_queryParametersTab.SelectedTab.Text == QueryRecordingsTab.GetText() )
                {
                    QueryRecordingsTab tab = (QueryRecordingsTab)m_queryParametersTab.SelectedTab;

                    m_activeQuery = m_dataStore.QueryRecordingEvents( tab.StartDateTime, tab.EndDateTime, tab.DeviceIds );
                }
                else if ( m_queryParametersTab.SelectedTab.Text == QueryTimelineTab.GetText() )
                {
                    QueryTimelineTab tab = (QueryTimelineTab)m_queryParametersTab.SelectedTab;

                    m_activeQuery = m_dataStore.QueryTimelineEvents( tab.StartDateTime, tab.EndDateTime, tab.DeviceIds, tab.Precision );
                }
            }

            // The columns are chosen from the query's Search before Execute, so incoming rows line
            // up with the column layout that ConvertResult_ assumes.
            if ( m_activeQuery != null )
            {
                m_activeQuery.ResultReceived += QueryResultHandlerDelegate_;
                m_activeQuery.ErrorOccurred += QueryErrorHandlerDelegate_;

                SetResultColumns_( m_activeQuery.Search );

                DoQuery_( m_activeQuery );
            }
        }

        /// <summary>
        /// Clears the list and calls Execute again on the same query object. Events are not hooked
        /// again, because that was done when the query was assigned.
        /// </summary>
        private void OnContinue_( object sender, EventArgs e )
        {
            m_queryResultsList.Items.Clear();

            if ( m_activeQuery != null )
            {
                DoQuery_( m_activeQuery );
            }
            else
            {
                MessageBox.Show("No active query defined, unable to continue");
            }
        }

        /// <summary>
        /// Shows the AvgError from Cancel and drops the query. Afterwards Continue and Serialize
        /// report that no query is defined; only new-query mode can build another one through
        /// Execute.
        /// </summary>
        private void OnCancel_( object sender, EventArgs e )
        {
            if ( m_activeQuery != null )
            {
                AvgError error = m_activeQuery.Cancel();

                MessageBox.Show("Query cancel: " + error.ToString() );
                m_activeQuery = null;
            }
            else
            {
                MessageBox.Show("No active query defined, unable to cancel");
            }
        }
        
        /// <summary>
        /// Only queries implementing IQueryContinuable can be serialized. On success the string is
        /// put on the clipboard; on failure the error is shown and the clipboard is left alone.
        /// </summary>
        private void OnSerialize_( object sender, EventArgs e )
        {
            if ( m_activeQuery == null )
            {
                MessageBox.Show("No active query defined, unable to serialize");

                return;
            }

            string serializedQuery = null;
	        if (m_activeQuery is IQueryContinuable)
            {
                AvgError error = (m_activeQuery as IQueryContinuable).Serialize(out serializedQuery);
		        if (ErrorHelper.IsError(error))
                {
                    MessageBox.Show("Failed to serialize query: " + error.ToString());
                }
                else
                {
                    Clipboard.SetText(serializedQuery);
                    MessageBox.Show("Query has been serialized to the clipboard");
                }
            }
            else
            {
                MessageBox.Show("Active query is not continuable");
            }
        }

        /// <summary>
        /// Execute only reports whether the query started. Rows are not returned here but through
        /// the ResultReceived handler, which is hooked before this method is called.
        /// </summary>
        private void DoQuery_( IQuery query )
        {
	        AvgError error = query.Execute();
	        if (ErrorHelper.IsError(error))
            {
                MessageBox.Show("Query Failed " + error.ToString() );
            }
        }

        /// <summary>
        /// Clearing first stops columns from piling up when a query is executed again.
        /// TextTransactions gets six transaction columns and any other search gets six event
        /// columns, in the same order as the subitems added in ConvertResult_.
        /// </summary>
        private void SetResultColumns_( QuerySearch querySearch )
        {
            m_queryResultsList.Columns.Clear();

	        if (querySearch == QuerySearch.TextTransactions)
            {
                m_queryResultsList.Columns.Add("TextSouceId", 100, HorizontalAlignment.Left);
                m_queryResultsList.Columns.Add("TextSouce", 100, HorizontalAlignment.Left);
                m_queryResultsList.Columns.Add("Txn Start", 100, HorizontalAlignment.Left);
                m_queryResultsList.Columns.Add("Txn End", 100, HorizontalAlignment.Left);
                m_queryResultsList.Columns.Add("Line time", 100, HorizontalAlignment.Left);
                m_queryResultsList.Columns.Add("Text", 100, HorizontalAlignment.Left);
            }
            else
            {
                m_queryResultsList.Columns.Add("Time", 100, HorizontalAlignment.Left);
                m_queryResultsList.Columns.Add("Type", 100, HorizontalAlignment.Left);
                m_queryResultsList.Columns.Add("Category", 100, HorizontalAlignment.Left);
                m_queryResultsList.Columns.Add("LinkMode", 100, HorizontalAlignment.Left);
                m_queryResultsList.Columns.Add("Name", 100, HorizontalAlignment.Left);
                m_queryResultsList.Columns.Add("Message", 100, HorizontalAlignment.Left);
            }
        }

        /// <summary>
        /// Conversion is handed to the thread pool so the handler returns quickly. Any state other
        /// than InProgress means the query has finished; the batch that came with that final state
        /// is still queued before the message is shown.
        /// </summary>
        private void QueryResultHandlerDelegate_(IQueryResult result, QueryState queryState)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(ConvertResult_), result);

            //
            // Check if the query has finished.
            //
            if (queryState != QueryState.InProgress)
            {
                MessageBox.Show("Query is complete");
            }
        }


        /// <summary>
        /// An event result can give up to two rows, one for the original event and one for the
        /// linked event, each skipped when null. A transaction gives one row per line, repeating
        /// its source and start/end fields, so three lines give three rows and zero lines give
        /// none. Result types other than Events and Transactions give no rows.
        /// </summary>
        private void ConvertResult_( Object obj )
        {
            IQueryResult result = obj as IQueryResult;
		    List<ListViewItem> lviList = new List<ListViewItem>();

            if (result != null)
		    {
                QueryResultType resultType = result.Type;
                switch (resultType)
                {
                    case QueryResultType.Events:
                        foreach (IQueryResultEvents.Result eventResult in (result as IQueryResultEvents).Results)
                        {
                            if (eventResult.originalEvent != null)
                            {
                                ListViewItem lvItem = new ListViewItem(eventResult.originalEvent.TimeStamp.ToString());

                                lvItem.SubItems.Add(eventResult.originalEvent.Type.ToString());
                                lvItem.SubItems.Add(eventResult.originalEvent.Category.ToString());
                                lvItem.SubItems.Add(eventResult.originalEvent.LinkMode.ToString());
                                lvItem.SubItems.Add(eventResult.originalEvent.Name);
                                lvItem.SubItems.Add(eventResult.originalEvent.Message);
                                // The whole Result is kept in Tag, so an original row and its
                                // linked row both point to the same object.
                                lvItem.Tag = eventResult;
                                lviList.Add(lvItem);
                            }

                            if (eventResult.linkedEvent != null)
                            {
                                ListViewItem lvItem = new ListViewItem(eventResult.linkedEvent.TimeStamp.ToString());

                                lvItem.SubItems.Add(eventResult.linkedEvent.Type.ToString());
                                lvItem.SubItems.Add(eventResult.linkedEvent.Category.ToString());
                                lvItem.SubItems.Add(eventResult.linkedEvent.LinkMode.ToString());
                                lvItem.SubItems.Add(eventResult.linkedEvent.Name);
                                lvItem.SubItems.Add(eventResult.linkedEvent.Message);
                                lvItem.Tag = eventResult;
                                lviList.Add(lvItem);
                            }
                        }
                        break;

                    case QueryResultType.Transactions:
                        foreach (ITransaction transactionResult in (result as IQueryResultTransactions).Results)
                        {
                            foreach (ITransactionLine line in transactionResult.Lines)
                            {
                                // The first column is the text source ID, matching the first
                                // transaction column; these rows get no Tag.
                                ListViewItem lvItem = new ListViewItem(transactionResult.TextSourceId.ToString());

                                lvItem.SubItems.Add(transactionResult.TextSourceName);
                                lvItem.SubItems.Add(transactionResult.TransactionStart.ToString());
                                lvItem.SubItems.Add(transactionResult.TransactionEnd.ToString());
                                lvItem.SubItems.Add(line.Timestamp.ToString());
                                lvItem.SubItems.Add(line.Text);
                                lviList.Add(lvItem);
                            }
                        }
                        break;
                }
            }

            // Called on a thread-pool thread, so list items are built here but only added to the
            // ListView on the UI thread through BeginInvoke; touching Items directly from this
            // thread would be a cross-thread control access. Runs even when the result is null or
            // of another type, posting an empty list.
            // The form may already be closed by the time a batch is posted; the items are then dropped.
            try
            {
                m_queryResultsList.BeginInvoke(new AddToListViewDelegate(AddToLiveView_), lviList);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvoke. It only appends rows, so each batch adds to
        /// the earlier ones until Execute or Continue clears the list.
        /// </summary>
        private void AddToLiveView_(List<ListViewItem> lviList)
        {
            foreach (ListViewItem lvi in lviList)
            {
                m_queryResultsList.Items.Add(lvi);
            }
        }

        /// <summary>
        /// The error event carries no details, so only a generic message can be shown.
        /// </summary>
        private void QueryErrorHandlerDelegate_()
        {
            MessageBox.Show("Query error");
        }


		/// <summary>
		/// Reads m_continuingQuery, so each constructor must set it before calling this. Tab pages
		/// are added in a fixed order, and the first one is selected by default. The method ends
		/// with LayoutControls_ so controls have positions before the first Layout event.
		/// </summary>
		private void InitializeComponents_()
		{
            Size = new Size(675, 500);
            if (!m_continuingQuery)
            {
                m_queryParametersTab = new TabControl();
                m_queryParametersTab.TabPages.Add(new QueryEventAllTab());
                m_queryParametersTab.TabPages.Add(new QueryEventTimeTab());
                m_queryParametersTab.TabPages.Add(new QueryEventTypesTab());
                m_queryParametersTab.TabPages.Add(new QueryEventCategoriesTab());
                m_queryParametersTab.TabPages.Add(new QueryEventDeviceIdTab());
                m_queryParametersTab.TabPages.Add(new QueryEventActiveTab());
                m_queryParametersTab.TabPages.Add(new QueryTextTransactionsTab());
                m_queryParametersTab.TabPages.Add(new QueryRecordingsTab());
                m_queryParametersTab.TabPages.Add(new QueryTimelineTab());
                Controls.Add(m_queryParametersTab);
            }

            m_executeQueryButton = new Button();
            m_executeQueryButton.Text = "Execute";
            m_executeQueryButton.Click += OnExecute_;
            Controls.Add(m_executeQueryButton);

            m_continueQueryButton = new Button();
            m_continueQueryButton.Text = "Continue";
            m_continueQueryButton.Click += OnContinue_;
            Controls.Add(m_continueQueryButton);

            m_cancelQueryButton = new Button();
            m_cancelQueryButton.Text = "Cancel";
            m_cancelQueryButton.Click += OnCancel_;
            Controls.Add(m_cancelQueryButton);

            m_serializeQueryButton = new Button();
            m_serializeQueryButton.Text = "Serialize";
            m_serializeQueryButton.Click += OnSerialize_;
            Controls.Add(m_serializeQueryButton);

            m_queryResultsList = new ListView();
            m_queryResultsList.View = View.Details;
            m_queryResultsList.GridLines = true;
            m_queryResultsList.MultiSelect = false;
            Controls.Add(m_queryResultsList);

            LayoutControls_();
		}

        /// <summary>
        /// Positions come from ClientRectangle, with a 10-pixel margin and the four buttons 90
        /// pixels apart at x = 10, 100, 190 and 280. For a client area 655 by 460, the tabs take
        /// 635 by 230 and end at y 240, the buttons sit at y 250 and, at the default height of 23,
        /// end at 273, and the list starts at y 283 with a height of 460 - 10 - 283 = 167.
        /// </summary>
        private void LayoutControls_()
		{
            Rectangle r = ClientRectangle;

		    // A null tab control marks continuing mode, where the buttons move to the top edge.
		    if(m_queryParametersTab != null) 
		    {
                m_queryParametersTab.Location = new Point(10, 10);
                m_queryParametersTab.Size = new Size(r.Width - 20, 230);

                m_executeQueryButton.Location = new Point(10, m_queryParametersTab.Bottom + 10);

                m_continueQueryButton.Location = new Point(100, m_queryParametersTab.Bottom + 10);

                m_cancelQueryButton.Location = new Point(190, m_queryParametersTab.Bottom + 10);

                m_serializeQueryButton.Location = new Point(280, m_queryParametersTab.Bottom + 10);
            }
            else 
            {
                // continuing query
                m_executeQueryButton.Location = new Point(10, 10);

                m_continueQueryButton.Location = new Point(100, 10);

                m_cancelQueryButton.Location = new Point(190, 10);

                m_serializeQueryButton.Location = new Point(280, 10);
            }

            // The list is placed below the Execute button, which works in both modes because every
            // button shares the same y.
            m_queryResultsList.Location = new Point(10, m_executeQueryButton.Bottom + 10);
            m_queryResultsList.Size = new Size(r.Width - 20,  r.Bottom - 10 - (m_executeQueryButton.Bottom + 10));

        }
    }
}
