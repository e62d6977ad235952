<?xml version="1.0"?>
<DetailView>
  <Page Text="Order">
    <ItemTextBox Name="Customer" Label="Customer" Column="Customer" />
    <ItemTextBox Name="Date" Label="Date" Column="Date" />
    <ItemComboBox Name="Status" Label="Status" Column="Status" DisplayMember="Name" ValueMember="Code" />
  </Page>
  <Page Text="Quantity">
    <ItemTextBox Name="Qty" Label="Quantity" Column="Qty" />
  </Page>
</DetailView>
