<%@ Page Language="C#" AutoEventWireup="true" Async="true" CodeBehind="AHTServiceInvoke.cs" Inherits="ZalsaTro.AHTServiceInvoke" %>
<form id="form1" runat="server"></form>
