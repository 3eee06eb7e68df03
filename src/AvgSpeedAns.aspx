<%@ Page Language="C#" AutoEventWireup="true" Async="true" CodeBehind="AvgSpeedAns.cs" Inherits="ZalsaTro.AvgSpeedAns" %>
<form id="form1" runat="server"></form>
