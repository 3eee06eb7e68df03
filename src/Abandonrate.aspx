<%@ Page Language="C#" AutoEventWireup="true" Async="true" CodeBehind="Abandonrate.cs" Inherits="ZalsaTro.Abandonrate" %>
<form id="form1" runat="server"></form>
