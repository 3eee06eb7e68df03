CREATE TABLE dbo.Average_Handling_Time (Report_date datetime, AGENT_FULL_NAME varchar(100), Account_Code varchar(50), hold_Duration time, talk_duration time, acw_Duration time);
CREATE TABLE dbo.AbandonRate (Report_date datetime, Total_Calls int, Connected_Calls int, Abandon_Queue int);
CREATE TABLE dbo.AverageHoldTime (Report_date datetime, Account_Code varchar(50), Queue_Duration time, Call_Status varchar(50));
CREATE TABLE dbo.Average_Speed_of_Answer (Report_date datetime, Account_Code varchar(50), Queue_Duration time, Agent_Ring_Duration time, Call_Status varchar(50));
CREATE TABLE dbo.ServiceLog (ReportType varchar(50), BatchID varchar(50), Result varchar(200));
