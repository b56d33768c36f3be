using System;
using ElmeVio.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace ElmeVio.Migrations
{
    [DbContext(typeof(RalroViaDataContext))]
    internal class RalroViaDataContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "8.0.6");

            modelBuilder.Entity("ElmeVio.Interfaces.NotificationBase", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountEmail")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreationDateTime")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DeletionDateTime")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDismissed")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsTiedToAccount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NotificationMessage")
                        .HasColumnType("TEXT");

                    b.Property<string>("NotificationTitle")
                        .HasColumnType("TEXT");

                    b.Property<string>("NotificationType")
                        .IsRequired()
                        .HasMaxLength(21)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrinterSerialNumber")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("PrinterSerialNumber");

                    b.ToTable("Notifications", (string)null);

                    b.HasDiscriminator<string>("NotificationType").HasValue("NotificationBase");

                    b.UseTphMappingStrategy();
                });

            modelBuilder.Entity("ElmeVio.Data.DbServices.Models.ErrorNotification", b =>
                {
                    b.HasBaseType("ElmeVio.Interfaces.NotificationBase");

                    b.Property<string>("DeviceName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Major")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Minor")
                        .HasColumnType("INTEGER");

                    b.HasDiscriminator().HasValue("ErrorNotification");
                });

            modelBuilder.Entity("ElmeVio.Data.DbServices.Models.PromptNotification", b =>
                {
                    b.HasBaseType("ElmeVio.Interfaces.NotificationBase");

                    b.HasDiscriminator().HasValue("PromptNotification");
                });

            modelBuilder.Entity("ElmeVio.Data.DbServices.Models.UpdateNotification", b =>
                {
                    b.HasBaseType("ElmeVio.Interfaces.NotificationBase");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Alternative")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ComponentName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("NewVersion")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OldVersion")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("UpdateType")
                        .HasColumnType("INTEGER");

                    b.HasDiscriminator().HasValue("UpdateNotification");
                });
#pragma warning restore 612, 618
        }
    }
}
