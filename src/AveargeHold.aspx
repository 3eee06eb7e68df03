<%@ Page Language="C#" AutoEventWireup="true" Async="true" CodeBehind="AveargeHold.cs" Inherits="ZalsaTro.AveargeHold" %>
<form id="form1" runat="server"></form>
