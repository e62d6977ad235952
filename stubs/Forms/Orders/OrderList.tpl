<?xml version="1.0"?>
<AdvancedList>
  <RowTemplate Name="Order" Height="18">
    <TextCell Name="Customer" Bounds="2,0,106,18" Column="Customer" />
    <TextCell Name="Date" Bounds="108,0,70,18" Column="Date" FormatString="{0:d}" />
    <TextCell Name="Qty" Bounds="178,0,-1,18" Column="Qty" Alignment="Right" />
  </RowTemplate>
  <RowTemplate Name="SelectedOrder" Height="18" BackColor="PaleGoldenrod">
    <TextCell Name="Customer" Bounds="2,0,106,18" Column="Customer" />
    <TextCell Name="Date" Bounds="108,0,70,18" Column="Date" FormatString="{0:d}" />
    <TextCell Name="Qty" Bounds="178,0,-1,18" Column="Qty" Alignment="Right" />
  </RowTemplate>
</AdvancedList>
